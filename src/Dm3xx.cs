/*
 * Sends request/response commands from address "1001" to one device address through a MsgParser.
 * Probe picks the first address that answers and wraps it. Each command packs a small payload with
 * BitConverter in the host's byte order, sends it, and reads fields from the reply payload. A
 * missing or too-short reply gives -1 or null. CommonGetCfgFile repeats its request, collecting a
 * file chunk by chunk into one buffer.
 */
using System;
using System.Text;

namespace Duml
{
    public class Dm3xx : MsgGeneric
    {
        public Dm3xx(MsgParser msgParser, string dst) :
            base(msgParser, "1001", dst)
        { }

        // if dests == null, try known devices 0801, 1301, 2700, 2801
        public static Dm3xx Probe(MsgParser msgParser, string[] dests = null)
        {
            string[] possibleDests = { "0801", "1301", "2700", "2801" };

            // An explicit array replaces the defaults instead of adding to them. Addresses are
            // tried in order and the first non-null reply wins, while an empty array or no reply
            // gives null.
            if (dests == null) dests = possibleDests;
            foreach (string dst in dests)
            {
                Msg response = msgParser.Send(new Msg("1001", dst, 0x40, 0x0, 0x00), 100);
                if (response != null)
                {
                    Console.WriteLine("Device found: " + dst);
                    return new Dm3xx(msgParser, dst);
                }
            }
            return null;
        }

        public int FileTransReq(uint filesize, string filename)
        {
            byte[] bFilename = Encoding.UTF8.GetBytes(filename);
            // Layout: command byte, 4-byte size, name length counting the terminator, name bytes,
            // then 0. For "a.bin" the payload is 12 bytes and byte 5 holds 6.
            byte[] payload = new byte[6 + bFilename.Length + 1];
            payload[0] = 1; // Command
            Array.Copy(BitConverter.GetBytes(filesize), 0, payload, 1, 4);
            payload[5] = (byte)(bFilename.Length + 1);
            Array.Copy(bFilename, 0, payload, 6, bFilename.Length);
            payload[6 + bFilename.Length] = 0x00; // Null-terminating string

            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x2A, payload));
            if (response == null || response.payload == null || response.payload.Length < 3)
                return -1;
            // Read from reply bytes 1–2, so the value is 0–65535 and never equals the -1 failure
            // value.
            UInt16 fileindex = BitConverter.ToUInt16(response.payload, 1);
            return fileindex;
        }

        public int FileTransData(uint index, byte[] data, int length)
        {
            // Layout: command byte, 4-byte index, then the first length bytes of data; data
            // shorter than length makes Array.Copy throw.
            byte[] payload = new byte[5 + length];
            payload[0] = 2; // Command = Data
            Array.Copy(BitConverter.GetBytes(index), 0, payload, 1, 4);
            Array.Copy(data, 0, payload, 5, length);
            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x2A, payload));
            if (response == null || response.payload == null || response.payload.Length < 1)
                return -1;
            return response.payload[0];
        }

        public int FileTransChecksum(byte[] md5)
        {
            byte[] payload = new byte[1 + 16];
            payload[0] = 3; // Command = Checksum
            // Only the first 16 bytes are sent; a shorter md5 array makes Array.Copy throw.
            Array.Copy(md5, 0, payload, 1, 16);
            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x2A, payload), 10000);
            if (response == null || response.payload == null || response.payload.Length < 1)
                return -1;
            return response.payload[0];
        }

        // type = 1: kernel, 2: mini_fs, 3: mini_config
        public byte[] CommonGetCfgFile(int type)
        {
            int retlength = -1;  // length to be returned from kernel
            int length = -1;  // length of this packet
            int i = 0;
            byte[] file = null;
            // Each request carries the type, the offset i and the previous chunk length, with -1
            // on the first pass. For example, a first reply of 100 bytes with 150 remaining sizes
            // file to 250 and sets i to 100. A second reply of 150 bytes with 0 remaining fills
            // the buffer and ends the loop.
            while (retlength != 0)
            {
                byte[] payload = new byte[1 + 4 + 4];
                payload[0] = (byte)type;
                Array.Copy(BitConverter.GetBytes(i), 0, payload, 1, 4);
                Array.Copy(BitConverter.GetBytes(length), 0, payload, 5, 4);
                Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x4F, payload), 5000);
                if (response == null || response.payload == null || response.payload.Length < 9)
                {
                    break;
                }
                // Reply bytes 1–4 hold this chunk's length, bytes 5–8 the bytes still to come, and
                // the chunk data starts at byte 9.
                length = BitConverter.ToInt32(response.payload, 1);
                retlength = BitConverter.ToInt32(response.payload, 5);
                if (length < 0 || retlength < 0 || length > response.payload.Length - 9)
                    break;
                if (file == null)
                {
                    if ((long)length + retlength > int.MaxValue)
                        break;
                    // The buffer is sized once from the first reply; later replies must fit in
                    // what remains of it.
                    file = new byte[length + retlength];
                }
                if (length > file.Length - i)
                    break;
                Array.Copy(response.payload, 9, file, i, length);
                i += length;
            }
            // A break returns a partly filled array, or null if the first reply fails, so a
            // non-null result is not proof that the file is complete.
            return file;
        }

        // Gets "serial_num" or "ac_serial_num" by sending MSG_MC_PARAMS_READ
        // Responses:
        // 1001->2700 cmd-set=0B cmd-id=24 data 01000000 (nothing)
        // 1001->1301 cmd-set=0B cmd-id=24 data 00000000 (serial LITE)
        public string GetSerial(byte which)
        {
            byte[] payload = new byte[] { which };
            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x51, payload));
            if (response == null || response.payload == null || response.payload.Length < 3)
                return null;
            // A nonzero status byte gives null, as in the 2700 reply shown above that starts with
            // 01.
            if (response.payload[0] != 0)
                return null;
            // For example, on a little-endian host the reply bytes 00 03 00 41 42 43 give "ABC".
            UInt16 length = BitConverter.ToUInt16(response.payload, 1);
            if (length > response.payload.Length - 3)
                return null;
            return Encoding.UTF8.GetString(response.payload, 3, length);
        }

        public int PlaySound(byte sound)
        {
            byte[] payload = new byte[1] { sound };

            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0x0, 0x5A, payload));
            if (response == null || response.payload == null || response.payload.Length < 1)
                return -1;
            return response.payload[0];
        }

        public string TestGetSerial()
        {
            byte[] payload = new byte[] { 0x00, 0x00, 0x00, 0x40 };
            Msg response = msgParser.Send(new Msg(src, dst, 0x40, 0xf8, 0x40, payload));
            if (response == null)
                return null;
            // This prints the request payload, not the reply's.
            Console.WriteLine("Payload: {0}", BitConverter.ToString(payload));
            Console.WriteLine("Reply: {0}", response);
            // Unlike GetSerial, this does not check the status byte 0 before reading the length
            // and text.
            if (response.payload == null || response.payload.Length < 3)
                return null;
            UInt16 length = BitConverter.ToUInt16(response.payload, 1);
            if (length > response.payload.Length - 3)
                return null;
            return Encoding.UTF8.GetString(response.payload, 3, length);
        }
    }
} // namespace Duml
