// A stand-in for the DUML device, which can't be had here: it answers the requests that Dm3xx
// sends, as ../shared/duml.md says the device does, over TCP on 127.0.0.1 or over a serial port.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Duml
{
    public class Device
    {
        public string address;
        public string serial;
        public string configFile;
        public string uploadFolder;

        TcpListener listener;
        TcpClient client;
        SerialPort serialPort;

        // The open transfer: its index (numbered from 1 up), size, name and bytes received.
        int transferIndex;
        uint transferSize;
        string transferName;
        MemoryStream transfer;

        public Device(string address, string serial, string configFile, string uploadFolder)
        {
            this.address = address;
            this.serial = serial;
            this.configFile = configFile;
            this.uploadFolder = uploadFolder;
            Directory.CreateDirectory(uploadFolder);
        }

        // Args: PORT|SERIALDEVICE ADDRESS SERIALNUMBER CONFIGFILE UPLOADFOLDER
        public static void Main(string[] args)
        {
            new Device(args[1], args[2], args[3], args[4]).Start(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Digits alone are a TCP port on 127.0.0.1, served one client after another; anything
        // else is a serial device, opened at 115200 baud.
        public void Start(string portOrDevice)
        {
            if (portOrDevice.All(char.IsDigit))
            {
                listener = new TcpListener(IPAddress.Loopback, int.Parse(portOrDevice));
                listener.Start();
            }
            else
            {
                serialPort = new SerialPort(portOrDevice, 115200);
                serialPort.Open();
            }
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener?.Stop();
            client?.Close();
            serialPort?.Close();
        }

        void Run()
        {
            // Stop ends the wait for a client, and a link closed in the middle of a frame ends
            // that client.
            try
            {
                do
                {
                    client = listener?.AcceptTcpClient();
                    try
                    {
                        Serve(client?.GetStream() ?? serialPort.BaseStream);
                    }
                    catch (IOException) { }
                    client?.Close();
                } while (listener != null);
            }
            catch (Exception) { }
        }

        void Serve(Stream stream)
        {
            byte[] frame = new byte[1023];
            int first;
            while ((first = stream.ReadByte()) >= 0)
            {
                frame[0] = (byte)first;
                if (first != 0x55)
                    continue;
                stream.ReadExactly(frame, 1, 3);
                int length = Msg.FrameLength(frame, 0, 4);
                if (length <= 0)
                    continue;
                stream.ReadExactly(frame, 4, length - 4);
                Msg request = Msg.FromBytes(frame, 0, length);
                byte[] payload = request == null || request.dst != address ? null : Answer(request);
                if (payload == null)
                    continue;
                Console.WriteLine("Answering " + request);
                Msg reply = new Msg(request.dst, request.src, (byte)(request.cmdType | 0x80),
                    request.cmdSet, request.cmdId, payload);
                reply.seq = request.seq;
                byte[] bytes = reply.ToBytes();
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        // The reply's payload, or null for a request the device does not answer.
        byte[] Answer(Msg request)
        {
            byte[] p = request.payload;
            byte[] serialReply = new byte[] { 0 }.Concat(BitConverter.GetBytes((ushort)serial.Length))
                .Concat(Encoding.UTF8.GetBytes(serial)).ToArray();
            if (request.cmdSet == 0xF8 && request.cmdId == 0x40)
                return serialReply;
            if (request.cmdSet != 0)
                return null;
            switch (request.cmdId)
            {
                case 0x00:
                    return new byte[] { 0 };
                case 0x2A when p[0] == 1:
                    transferIndex++;
                    transferSize = BitConverter.ToUInt32(p, 1);
                    transferName = Encoding.UTF8.GetString(p, 6, p[5] - 1);
                    transfer = new MemoryStream();
                    return new byte[] { 0 }.Concat(BitConverter.GetBytes((ushort)transferIndex)).ToArray();
                case 0x2A when p[0] == 2:
                    if (transfer == null)
                        return new byte[] { 1 };
                    transfer.Write(p, 5, p.Length - 5);
                    return new byte[] { 0 };
                case 0x2A when p[0] == 3:
                    byte[] received = transfer?.ToArray();
                    if (received == null || received.Length != transferSize ||
                        !MD5.HashData(received).SequenceEqual(p.Skip(1)))
                        return new byte[] { 1 };
                    File.WriteAllBytes(Path.Combine(uploadFolder, transferName), received);
                    return new byte[] { 0 };
                case 0x4F:
                    if (p[0] < 1 || p[0] > 3)
                        return new byte[] { 1 };
                    byte[] config = File.ReadAllBytes(configFile);
                    int offset = BitConverter.ToInt32(p, 1);
                    int length = Math.Clamp(config.Length - offset, 0, 1000);
                    return new byte[] { 0 }.Concat(BitConverter.GetBytes(length))
                        .Concat(BitConverter.GetBytes(config.Length - offset - length))
                        .Concat(config.Skip(offset).Take(length)).ToArray();
                case 0x51:
                    return p[0] == 0 ? serialReply : new byte[] { 1, 0, 0, 0 };
                case 0x5A:
                    Console.WriteLine("Playing sound " + p[0]);
                    return new byte[] { 0 };
            }
            return null;
        }
    }
}
