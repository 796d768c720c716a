/*
 * Checks the frame codec against hand-built bytes: it parses a heartbeat, rejects a short buffer,
 * and encodes a request with a password and a time label.
 */
using System.Linq;
using NETService;
using Xunit;

public class DLT698Tests
{
    [Fact]
    public void ParseDataReadsFnAndClearsTheFieldsOnJunk()
    {
        DLT698 codec = new DLT698();
        DLT698.FrameInfo frame = new DLT698.FrameInfo();
        // Length 0x32 gives 12 user bytes, mask 04 in byte 16 gives FN "0003", and the addresses
        // read low byte first.
        byte[] heartbeat = ProgramTests.Hex("68 32 00 32 00 68 C9 34 12 01 00 00 02 70 00 00 04 00 86 16");
        Assert.True(codec.ParseData(heartbeat, heartbeat.Length, ref frame));
        Assert.Equal(new[] { "02", "0003", "1234", "0001" }, new[] { frame.AFN, frame.FN, frame.A1, frame.A2 });

        // One byte less puts the length under 20, and the fields are still reset to empty.
        Assert.False(codec.ParseData(heartbeat, heartbeat.Length - 1, ref frame));
        Assert.Equal(new[] { "", "", "", "" }, new[] { frame.AFN, frame.FN, frame.A1, frame.A2 });
    }

    [Fact]
    public void GetSendDateAddsPasswordAndTimeLabel()
    {
        DLT698 codec = new DLT698();
        codec.strA1 = "1234";
        codec.strA2 = "0001";
        codec.PFC = 5;
        codec.Tp = 1;
        codec.Delay = 9;
        byte[] sent = codec.GetSendDate("74", "04", "0002", "0001", "AB");
        // The 43 bytes are a 6-byte header, 35 user bytes (12 fixed, AB, 16 password bytes for AFN
        // 04 and 6 time-label bytes), then the checksum and 16.
        Assert.Equal(43, sent.Length);
        // 0xE5 is 0x60 with PFC 5 and the 0x80 flag set because Tp is set.
        Assert.Equal(new byte[] { 0x68, 0x8E, 0x00, 0x8E, 0x00, 0x68, 74, 0x34, 0x12, 0x01, 0x00, 0x00, 0x04, 0xE5, 0x01, 0x01, 0x02, 0x00, 0xAB }, sent.Take(19));
        Assert.Equal(5, sent[35]);
        Assert.Equal(9, sent[40]);
        Assert.Equal((byte)sent.Skip(6).Take(35).Sum(b => b), sent[41]);
    }
}
