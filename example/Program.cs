/*
 * Opens a socket or serial link from the first argument and probes it for a device, exiting with 1
 * if none answers. It then prints the serial numbers, the sound reply, and the size and MD5 of the
 * config bytes. If a second argument names a file, it uploads that file in 1000-byte chunks and
 * checks the upload against the file's MD5.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Duml;

// Args: HOST:PORT|SERIALDEVICE [FILE]
public class Program
{
    public static int Main(string[] args)
    {
        // With exactly one colon the argument is a host and port. Any other form is taken as a
        // serial device path.
        string[] hostPort = args[0].Split(':');
        Connection connection = hostPort.Length == 2
            ? new ConnectionSocket(hostPort[0], int.Parse(hostPort[1]))
            : new ConnectionSerial(args[0]);
        Dm3xx device = Dm3xx.Probe(new MsgParser(connection));
        if (device == null)
        {
            Console.WriteLine("No device found.");
            return 1;
        }
        Console.WriteLine("Serial: " + device.GetSerial(0));
        Console.WriteLine("Test serial: " + device.TestGetSerial());
        Console.WriteLine("Sound: " + device.PlaySound(1));
        byte[] config = device.CommonGetCfgFile(3);
        Console.WriteLine("Config: {0} bytes, MD5 {1}", config.Length, Convert.ToHexStringLower(MD5.HashData(config)));
        if (args.Length > 1)
        {
            byte[] file = File.ReadAllBytes(args[1]);
            int index = device.FileTransReq((uint)file.Length, Path.GetFileName(args[1]));
            // Chunk i starts at byte i*1000. A 2500-byte file gives chunks 0, 1 and 2 of 1000,
            // 1000 and 500 bytes, and Take cuts the last one short.
            for (int i = 0; i * 1000 < file.Length; i++)
            {
                byte[] chunk = file.Skip(i * 1000).Take(1000).ToArray();
                device.FileTransData((uint)i, chunk, chunk.Length);
            }
            Console.WriteLine("Upload: index {0}, checksum {1}", index, device.FileTransChecksum(MD5.HashData(file)));
        }
        return 0;
    }
}
