/*
 * Builds and checks the byte frames exchanged with terminals. ParseData validates a received frame
 * and pulls out its addresses, AFN and FN as text. GetSendDate builds an outgoing frame from its
 * arguments and the public fields, which must be set first, and keeps its hex text in Data. Both
 * use the layout 68, length twice, 68, user bytes, checksum, 16.
 */
using System;
using System.Collections.Generic;

namespace NETService
{
    public class DLT698
    {
        public struct FrameInfo
        {
            public string AFN;
            public string FN;
            public string A1;
            public string A2;
        }

        public int bFlag;
        public string Data = "";
        public int Delay;
        public int PFC;
        public string PW = "00000000000000000000000000000000";
        public int Tp;
        public string strA1 = "0000";
        public string strA2 = "0000";

        public bool ParseData(byte[] data, int len, ref FrameInfo frame)
        {
            frame.AFN = frame.FN = frame.A1 = frame.A2 = "";
            // The two little-endian length words must match and sit between two 68 bytes; 20 bytes
            // is the shortest frame accepted.
            if (len < 20 || data[0] != 0x68 || data[5] != 0x68 || data[1] != data[3] || data[2] != data[4]) return false;
            // The length word holds the user-byte count shifted left by 2, so 0x0032 gives 12.
            int L = (data[1] | (data[2] << 8)) >> 2;
            if (L < 12 || len < L + 8 || data[L + 7] != 0x16) return false;
            byte cs = 0;
            // The checksum is the byte-wrapped sum of the L user bytes that follow the second 68.
            for (int i = 6; i < L + 6; i++) cs += data[i];
            if (cs != data[L + 6]) return false;

            // Addresses are stored low byte first, so bytes 34 12 read as "1234".
            frame.A1 = data[8].ToString("X2") + data[7].ToString("X2");
            frame.A2 = data[10].ToString("X2") + data[9].ToString("X2");
            frame.AFN = data[12].ToString("X2");
            int bit = 0;
            while (bit < 8 && (data[16] & (1 << bit)) == 0) bit++;
            // FN is the lowest set bit of byte 16, plus one, plus eight times byte 17: mask 04
            // with group 0 gives "0003", and an empty mask gives "0000".
            frame.FN = (bit == 8 ? 0 : data[17] * 8 + bit + 1).ToString("0000");
            return true;
        }

        public byte[] GetSendDate(string ctrl, string afn, string fn, string pn, string data)
        {
            List<byte> user = new List<byte>();
            // ctrl is parsed as decimal, so "74" becomes 0x4A.
            user.Add(byte.Parse(ctrl));
            user.AddRange(Hex(strA1.Substring(2, 2) + strA1.Substring(0, 2)));
            user.AddRange(Hex(strA2.Substring(2, 2) + strA2.Substring(0, 2)));
            user.Add((byte)bFlag);
            byte a = Convert.ToByte(afn, 16);
            user.Add(a);
            user.Add((byte)(0x60 | (PFC & 0x0F) | (Tp != 0 ? 0x80 : 0)));
            int p = int.Parse(pn);
            user.Add(p == 0 ? (byte)0 : (byte)(1 << ((p - 1) % 8)));
            // Unlike the FN group below, the point group counts from 1: pn 1 gives 01 01, while fn
            // 2 gives 02 00.
            user.Add(p == 0 ? (byte)0 : (byte)((p - 1) / 8 + 1));
            int f = int.Parse(fn);
            user.Add(f == 0 ? (byte)0 : (byte)(1 << ((f - 1) % 8)));
            user.Add(f == 0 ? (byte)0 : (byte)((f - 1) / 8));
            user.AddRange(Hex(data));
            if (a == 0x01 || a == 0x04 || a == 0x05 || a == 0x06 || a == 0x0F || a == 0x10) user.AddRange(Hex(PW));
            if (Tp != 0)
            {
                DateTime now = DateTime.Now;
                user.Add((byte)PFC);
                // Each time field is packed as two BCD digits, so 37 seconds becomes 0x37.
                foreach (int v in new int[] { now.Second, now.Minute, now.Hour, now.Day }) user.Add((byte)((v / 10) << 4 | v % 10));
                user.Add((byte)Delay);
            }

            // With 35 user bytes the length word is 35 << 2 | 2, which is 0x8E.
            int L = (user.Count << 2) | 2;
            List<byte> frame = new List<byte>(new byte[] { 0x68, (byte)L, (byte)(L >> 8), (byte)L, (byte)(L >> 8), 0x68 });
            frame.AddRange(user);
            byte cs = 0;
            foreach (byte b in user) cs += b;
            frame.Add(cs);
            frame.Add(0x16);
            byte[] bytes = frame.ToArray();
            Data = BitConverter.ToString(bytes).Replace("-", " ");
            return bytes;
        }

        private static byte[] Hex(string s)
        {
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < buffer.Length; i++) buffer[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return buffer;
        }
    }
}
