using System;
using System.Threading;

namespace Duml
{
    // One DUML frame: 0x55, length and version, CRC-8, addresses, sequence number, command
    // type, set and id, payload, CRC-16. Every number is little-endian.
    public class Msg
    {
        static int lastSeq = 0;

        public string src;
        public string dst;
        public ushort seq;
        public byte cmdType;
        public byte cmdSet;
        public byte cmdId;
        public byte[] payload;

        public Msg(string src, string dst, byte cmdType, byte cmdSet, byte cmdId, byte[] payload = null)
        {
            this.src = src;
            this.dst = dst;
            this.cmdType = cmdType;
            this.cmdSet = cmdSet;
            this.cmdId = cmdId;
            this.payload = payload ?? new byte[0];
            seq = (ushort)Interlocked.Increment(ref lastSeq);
        }

        public byte[] ToBytes()
        {
            int length = 13 + payload.Length;
            byte[] bytes = new byte[length];
            bytes[0] = 0x55;
            // Length in the low 10 bits, version 1 in the top 6.
            Array.Copy(BitConverter.GetBytes((ushort)(length | 1 << 10)), 0, bytes, 1, 2);
            bytes[3] = (byte)Crc(bytes, 0, 3, 0x77, 0x8C);
            bytes[4] = AddressByte(src);
            bytes[5] = AddressByte(dst);
            Array.Copy(BitConverter.GetBytes(seq), 0, bytes, 6, 2);
            bytes[8] = cmdType;
            bytes[9] = cmdSet;
            bytes[10] = cmdId;
            Array.Copy(payload, 0, bytes, 11, payload.Length);
            Array.Copy(BitConverter.GetBytes((ushort)Crc(bytes, 0, length - 2, 0x3692, 0x8408)), 0, bytes, length - 2, 2);
            return bytes;
        }

        // The length that the header at bytes[offset] gives: 0 while fewer than its 4 bytes are
        // there, -1 when they start no frame (no 0x55, a wrong CRC-8 or a length below 13).
        public static int FrameLength(byte[] bytes, int offset, int count)
        {
            if (bytes[offset] != 0x55)
                return -1;
            if (count < 4)
                return 0;
            int length = BitConverter.ToUInt16(bytes, offset + 1) & 0x3FF;
            if (Crc(bytes, offset, 3, 0x77, 0x8C) != bytes[offset + 3] || length < 13)
                return -1;
            return length;
        }

        // Reads the frame at bytes[offset] back into a Msg. Returns null when the count bytes
        // there hold no whole frame or a CRC is wrong.
        public static Msg FromBytes(byte[] bytes, int offset, int count)
        {
            int length = FrameLength(bytes, offset, count);
            if (length <= 0 || length > count ||
                Crc(bytes, offset, length - 2, 0x3692, 0x8408) != BitConverter.ToUInt16(bytes, offset + length - 2))
                return null;
            byte[] payload = new byte[length - 13];
            Array.Copy(bytes, offset + 11, payload, 0, payload.Length);
            Msg msg = new Msg(Address(bytes[offset + 4]), Address(bytes[offset + 5]),
                bytes[offset + 8], bytes[offset + 9], bytes[offset + 10], payload);
            msg.seq = BitConverter.ToUInt16(bytes, offset + 6);
            return msg;
        }

        // "TTII", device type and index in two decimal digits each, is the byte TT | II << 5.
        static byte AddressByte(string address)
        {
            return (byte)(int.Parse(address.Substring(0, 2)) | int.Parse(address.Substring(2, 2)) << 5);
        }

        static string Address(byte address)
        {
            return (address & 0x1F).ToString("00") + (address >> 5).ToString("00");
        }

        // A reflected CRC with no final xor: CRC-8 is polynomial 0x8C from 0x77, CRC-16 is
        // polynomial 0x8408 from 0x3692.
        static int Crc(byte[] bytes, int offset, int length, int crc, int polynomial)
        {
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? crc >> 1 ^ polynomial : crc >> 1;
            }
            return crc;
        }

        // As in "1001->2700 cmd-set=0B cmd-id=24 data 01000000".
        public override string ToString()
        {
            return string.Format("{0}->{1} cmd-set={2:X2} cmd-id={3:X2} data {4}",
                src, dst, cmdSet, cmdId, Convert.ToHexString(payload));
        }

        public void PrintConsole()
        {
            Console.WriteLine(ToString());
        }
    }
}
