/*
 * Runs the whole program on its own STA thread against loopback sockets and checks it through its
 * log window. Terminal logins get a confirmation, and client frames reach only the terminal with
 * the same A1 and A2. Answers come back to the client, frames with bad checksums get no reply, a
 * port already in use is logged, and closing the window stops both listeners.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NETService;
using Xunit;

// The program as MSG.Main starts it; one class, so its tests never run side by side (the workers' gNet is static).
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Each frame is 20 bytes with 12 user bytes and a valid checksum. Login and OtherLogin differ
    /// in A1 and A2, Confirmation is the reply to Login, and Request is a client frame for
    /// 1234/0001.
    /// </summary>
    const string Login = "68 32 00 32 00 68 C9 34 12 01 00 00 02 70 00 00 01 00 83 16";
    const string OtherLogin = "68 32 00 32 00 68 C9 78 56 02 00 00 02 70 00 00 01 00 0C 16";
    const string Confirmation = "68 32 00 32 00 68 0B 34 12 01 00 00 00 60 00 00 01 00 B3 16";
    const string Request = "68 32 00 32 00 68 4B 34 12 01 00 00 0C 70 00 00 01 00 0F 16";

    readonly int terminalPort = FreePort(), clientPort = FreePort();
    readonly Thread program;
    readonly Form window;

    public ProgramTests()
    {
        string[] args = { terminalPort.ToString(), clientPort.ToString() };
        // Windows Forms needs an STA thread, and the wait holds until both workers' static gNet
        // listens on these ports.
        program = new Thread(() => MSG.Main(args));
        program.SetApartmentState(ApartmentState.STA);
        program.Start();
        Until(() => NetWorkerServer.gNet != null && NetWorkerServer.gNet.ListenPort == terminalPort && NetWorkerServer.gNet.KeepAlive
            && NetWorkerClient.gNet != null && NetWorkerClient.gNet.ListenPort == clientPort && NetWorkerClient.gNet.KeepAlive);
        window = Application.OpenForms.OfType<MSG>().Single();
    }

    public void Dispose()
    {
        // Close must run on the window's thread; it ends Application.Run, so Main stops both
        // workers. This is skipped when a test has already closed the window.
        if (program.IsAlive) window.Invoke(new MethodInvoker(window.Close));
        program.Join(5000);
    }

    [Fact]
    public void LinesGivenToAddInfoShowInTheWindowInOrder()
    {
        MSG.AddInfo("first");
        MSG.AddInfo("second");
        string[] log = Log();
        // Only the last two lines are compared, since startup may log earlier ones.
        Assert.Equal(new[] { "first", "second" }, log.Skip(log.Length - 2));
    }

    [Fact]
    public void TerminalLoginIsConfirmedAndRegistered()
    {
        using (Socket terminal = Connect(terminalPort))
        {
            terminal.Send(Hex(Login));
            // The reply keeps Login's addresses, with control 0B and AFN 00.
            Assert.Equal(Confirmation, Read(terminal, 3000));
            WaitLog("接收终端 127.0.0.1:");
            WaitLog("心跳确认");
            WaitLog("登录 [A1=1234,A2=0001]");
        }
    }

    [Fact]
    public void FramesGoBothWaysOnlyToThePeerWithTheSameAddress()
    {
        using (Socket terminal = Connect(terminalPort))
        using (Socket other = Connect(terminalPort))
        using (Socket client = Connect(clientPort))
        {
            terminal.Send(Hex(Login));
            Read(terminal, 3000);
            WaitLog("[A1=1234,A2=0001]");
            other.Send(Hex(OtherLogin));
            Read(other, 3000);
            WaitLog("[A1=5678,A2=0002]");

            client.Send(Hex(Request));
            Assert.Equal(Request, Read(terminal, 3000));
            // other is logged in as 5678/0002, so it must get nothing within 500 ms.
            Assert.Equal("", Read(other, 500));
            WaitLog("从客户端 127.0.0.1:");
            WaitLog("向终端 127.0.0.1:");

            // This terminal answer has 14 user bytes (length 0x3A) ending in data 11 22, with
            // checksum 6F.
            string answer = "68 3A 00 3A 00 68 88 34 12 01 00 00 0C 60 00 00 01 00 11 22 6F 16";
            terminal.Send(Hex(answer));
            Assert.Equal(answer, Read(client, 3000));
            WaitLog("发送到客户端 127.0.0.1:");
        }
    }

    [Fact]
    public void PeersSendingAtOnceAreEachServedUnderTheirOwnAddressAndDroppedOnClose()
    {
        Socket[] terminals = Enumerable.Range(0, 20).Select(i => Connect(terminalPort)).ToArray();
        Socket[] clients = Enumerable.Range(0, 20).Select(i => Connect(clientPort)).ToArray();
        // All terminals log in at once, each with A2 equal to its index, and each must get a
        // confirmation with that same A2.
        Parallel.For(0, 20, i => terminals[i].Send(Hex(WithA2(Login, i))));
        for (int i = 0; i < 20; i++) Assert.Equal(WithA2(Confirmation, i), Read(terminals[i], 3000));
        Until(() => NetWorkerServer.gNet.clients.Count == 20);
        Parallel.For(0, 20, i => clients[i].Send(Hex(WithA2(Request, i))));
        for (int i = 0; i < 20; i++) Assert.Equal(WithA2(Request, i), Read(terminals[i], 3000));
        foreach (Socket s in terminals.Concat(clients)) s.Close();
        // Closing every socket must empty both workers' client collections.
        Until(() => NetWorkerServer.gNet.clients.Count == 0 && NetWorkerClient.gNet.clients.Count == 0);
    }

    [Fact]
    public void APortAlreadyTakenIsReportedInTheLog()
    {
        // The client worker already holds this port, so this listener cannot bind and logs that it
        // stopped.
        new NetWorkerServer(clientPort).Start();
        WaitLog("终端监听 " + clientPort + " 停止:");
    }

    [Fact]
    public void FrameWithAWrongChecksumGetsNoReply()
    {
        using (Socket terminal = Connect(terminalPort))
        {
            // Changing the checksum from 83 to 84 makes the frame invalid.
            terminal.Send(Hex(Login.Replace("83 16", "84 16")));
            Assert.Equal("", Read(terminal, 1000));
        }
    }

    [Fact]
    public void ClosingTheWindowStopsBothListeners()
    {
        window.Invoke(new MethodInvoker(window.Close));
        Assert.True(program.Join(5000));
        // Once the workers are stopped nothing listens, so the connection is refused.
        Assert.Throws<SocketException>(() => Connect(terminalPort));
        Assert.Throws<SocketException>(() => Connect(clientPort));
        // Logging after the window is gone must return without throwing.
        MSG.AddInfo("no window");
    }

    [Fact]
    public void WorkersTurnHexTextIntoBytesAndBack()
    {
        byte[] bytes = NetWorkerServer.gNet.HexStringToByteArray("68 32 00");
        Assert.Equal(new byte[] { 0x68, 0x32, 0x00 }, bytes);
        Assert.Equal("68 32 00", NetWorkerServer.gNet.ByteArrayToHexString(bytes));
        Assert.Equal(bytes, NetWorkerClient.gNet.HexStringToByteArray("68 32 00"));
        Assert.Equal("68 32 00", NetWorkerClient.gNet.ByteArrayToHexString(bytes));
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void Until(Func<bool> done)
    {
        // Polls up to 100 times, 100 ms apart, then asserts once more, so a late success still
        // counts.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    static Socket Connect(int port)
    {
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Connect(IPAddress.Loopback, port);
        return s;
    }

    internal static byte[] Hex(string s)
    {
        // Expects single spaces between two-digit hex bytes, as BitConverter.ToString writes them
        // once the dashes become spaces.
        return s.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
    }

    // The 20-byte frame with A2 set to a2 and its CS made again.
    static string WithA2(string frame, int a2)
    {
        byte[] b = Hex(frame);
        // Byte 9 is the low byte of A2, so index 10 gives A2 "000A".
        b[9] = (byte)a2;
        // The checksum is worked out again over the 12 user bytes, bytes 6 to 17.
        b[18] = (byte)b.Skip(6).Take(12).Sum(x => x);
        return BitConverter.ToString(b).Replace("-", " ");
    }

    // What arrives within the time, as "68 32 00" text; "" when nothing does.
    static string Read(Socket s, int milliseconds)
    {
        s.ReceiveTimeout = milliseconds;
        byte[] buffer = new byte[1024];
        // A single Receive of up to 1024 bytes; a timeout raises SocketException, which is read as
        // nothing arriving.
        try { return BitConverter.ToString(buffer, 0, s.Receive(buffer)).Replace("-", " "); }
        catch (SocketException) { return ""; }
    }

    string[] Log()
    {
        // The list box is the only control the window adds, and it is read through Invoke on the
        // window's thread.
        return (string[])window.Invoke(new Func<string[]>(() => ((ListBox)window.Controls[0]).Items.Cast<string>().ToArray()));
    }

    void WaitLog(string part)
    {
        Until(() => Log().Any(line => line.Contains(part)));
    }
}
