/*
 * Starts the stub device on loopback TCP, or on a socat pseudo-terminal pair, and checks Dm3xx
 * requests against it: probing, serial numbers, sound, config download, upload, and reconnecting
 * after the device restarts. DeviceFixture's static temp folder and random config are shared by
 * every device started here. Through IClassFixture, all DeviceTests share one device and one
 * parser.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Duml;

// The stand-in device at 2801 on a free loopback port, and a parser on a ConnectionSocket to it.
public class DeviceFixture
{
    public static string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// 2500 bytes take more than one 1000-byte config reply, so the download must join the pieces.
    /// </summary>
    public static byte[] config = RandomNumberGenerator.GetBytes(2500);

    static DeviceFixture()
    {
        File.WriteAllBytes(folder + "/cfg.bin", config);
    }

    public static Device StartDevice(string portOrDevice, string serial = "SN0042")
    {
        Device device = new Device("2801", serial, folder + "/cfg.bin", folder + "/uploads");
        device.Start(portOrDevice);
        return device;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port. The listener is stopped at once so the
        // device can bind that number.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public MsgParser parser;

    public DeviceFixture()
    {
        int port = FreePort();
        StartDevice(port.ToString());
        parser = new MsgParser(new ConnectionSocket("127.0.0.1", port));
    }
}

public class DeviceTests : IClassFixture<DeviceFixture>
{
    MsgParser parser;
    Dm3xx dm3xx;

    public DeviceTests(DeviceFixture fixture)
    {
        parser = fixture.parser;
        dm3xx = new Dm3xx(parser, "2801");
    }

    [Fact]
    public void ProbeFindsTheDeviceAfterTheSilentAddresses()
    {
        Assert.Equal("2801", Dm3xx.Probe(parser).dst);
        // The stub answers only requests sent to its own address 2801, so probing just 0801 and
        // 2700 gets no reply and gives null.
        Assert.Null(Dm3xx.Probe(parser, new[] { "0801", "2700" }));
    }

    [Fact]
    public void SerialNumber()
    {
        Assert.Equal("SN0042", dm3xx.GetSerial(0));
        Assert.Null(dm3xx.GetSerial(1));
        Assert.Equal("SN0042", dm3xx.TestGetSerial());
    }

    [Fact]
    public void PlaySound()
    {
        Assert.Equal(0, dm3xx.PlaySound(1));
    }

    [Fact]
    public void ConfigFileComesWholeInChunks()
    {
        // The stub caps each config reply at 1000 bytes, so the 2500 bytes come as 1000, 1000 and
        // 500.
        Assert.Equal(DeviceFixture.config, dm3xx.CommonGetCfgFile(3));
        Assert.Null(dm3xx.CommonGetCfgFile(9));
    }

    [Fact]
    public void UploadIsWrittenOnlyWithItsMd5()
    {
        // 3456 bytes are sent as chunks of 1000, 1000, 1000 and 456.
        byte[] file = RandomNumberGenerator.GetBytes(3456);
        Assert.True(dm3xx.FileTransReq((uint)file.Length, "fw.bin") > 0);
        for (int i = 0; i * 1000 < file.Length; i++)
        {
            byte[] chunk = file.Skip(i * 1000).Take(1000).ToArray();
            Assert.Equal(0, dm3xx.FileTransData((uint)i, chunk, chunk.Length));
        }
        Assert.NotEqual(0, dm3xx.FileTransChecksum(new byte[16]));
        Assert.Equal(0, dm3xx.FileTransChecksum(MD5.HashData(file)));
        // The stub writes the upload under the name given to FileTransReq only after the size and
        // MD5 match.
        Assert.Equal(file, File.ReadAllBytes(DeviceFixture.folder + "/uploads/fw.bin"));
    }
}

public class LinkTests
{
    [Fact]
    public async Task SocketReconnectsToADeviceStartedAgain()
    {
        int port = DeviceFixture.FreePort();
        Device first = DeviceFixture.StartDevice(port.ToString());
        Dm3xx dm3xx = new Dm3xx(new MsgParser(new ConnectionSocket("127.0.0.1", port)), "2801");
        Assert.Equal("SN0042", dm3xx.GetSerial(0));
        first.Stop();
        // Time for the reading thread to see the link close.
        Thread.Sleep(500);
        // A different serial shows that the answer came from the restarted device, not from the
        // stopped one.
        DeviceFixture.StartDevice(port.ToString(), "SN0043");
        Task<string> serial = Task.Run(() => dm3xx.GetSerial(0));
        // The 15-second delay bounds the wait. If the delay finishes first, Assert.Same fails
        // rather than the test hanging.
        Assert.Same(serial, await Task.WhenAny(serial, Task.Delay(15000)));
        Assert.Equal("SN0043", await serial);
    }

    [Fact]
    public void JobsOverSerial()
    {
        string tty = DeviceFixture.folder + "/tty";
        // socat links two raw pseudo-terminals without echo and exposes them as tty+DEV for the
        // device and tty+PC for the parser, so bytes written on one side are read on the other.
        Process socat = Process.Start("socat", $"pty,raw,echo=0,link={tty}DEV pty,raw,echo=0,link={tty}PC");
        try
        {
            // socat creates the links some time after it starts, so the test waits up to 5 seconds
            // for both.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(tty + "DEV") && File.Exists(tty + "PC"), 5000));
            Device device = DeviceFixture.StartDevice(tty + "DEV");
            Dm3xx dm3xx = Dm3xx.Probe(new MsgParser(new ConnectionSerial(tty + "PC")));
            Assert.Equal("2801", dm3xx.dst);
            Assert.Equal("SN0042", dm3xx.GetSerial(0));
            device.Stop();
        }
        finally
        {
            // Killing socat in finally stops the process from outliving a failed assertion.
            socat.Kill();
        }
    }
}
