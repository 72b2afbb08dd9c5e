/*
 * Checks Msg against two known frames and checks that flipping one bit anywhere in a frame makes
 * FromBytes refuse it. It also runs MsgParser.Send over the base Connection, which prints the
 * message and times out. Further cases check that the parser finds a reply after junk bytes and
 * across split reads, and that a ConnectionRetry read succeeds after two failed opens.
 */
using Duml;

public class MsgTests
{
    [Theory]
    [InlineData("550D04332A2835124000002AE4", 0x1235, 0x00, "")]
    [InlineData("550E04662A28DE2F40005B01A53A", 0x2FDE, 0x5B, "01")]
    public void KnownFramesComeOutAndReadBack(string frame, int seq, byte cmdId, string payload)
    {
        Msg msg = new Msg("1001", "0801", 0x40, 0x00, cmdId, Convert.FromHexString(payload));
        msg.seq = (ushort)seq;
        byte[] bytes = msg.ToBytes();
        Assert.Equal(frame, Convert.ToHexString(bytes));
        Msg read = Msg.FromBytes(bytes, 0, bytes.Length);
        Assert.Equal(msg.ToString(), read.ToString());
        Assert.Equal(msg.seq, read.seq);
        Assert.Equal(msg.cmdType, read.cmdType);
    }

    [Fact]
    public void FrameWithAnyByteChangedIsRefused()
    {
        byte[] good = Convert.FromHexString("550E04662A28DE2F40005B01A53A");
        for (int i = 0; i < good.Length; i++)
        {
            byte[] bytes = (byte[])good.Clone();
            // Flipping bit 0 of byte 0 removes the 0x55. On byte 1 it turns length 0x0E into 0x0F
            // and breaks the CRC-8. On bytes 2 and 3 it also breaks the CRC-8, and on any later
            // byte it breaks the CRC-16.
            bytes[i] ^= 0x01;
            Assert.Null(Msg.FromBytes(bytes, 0, bytes.Length));
        }
    }

    [Fact]
    public void SendOverBaseConnectionPrintsAndTimesOut()
    {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        MsgParser parser = new MsgParser(new Connection());
        DateTime start = DateTime.UtcNow;
        Assert.Null(parser.Send(new Msg("1001", "0801", 0x40, 0x00, 0x5A, new byte[] { 1 }), 300));
        // No reply ever arrives, so Send waits out the whole 300 ms before returning null.
        Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(300));
        Assert.Contains("1001->0801 cmd-set=00 cmd-id=5A data 01", output.ToString());
    }

    // Answers each message with a stray byte and a bad header, then the reply in two pieces.
    class PiecesConnection : Connection
    {
        Queue<byte[]> reads = new Queue<byte[]>();

        public override void Write(Msg msg)
        {
            // 0xC0 has bit 0x80 set, and ReadLoop accepts only messages with that bit as replies.
            Msg reply = new Msg(msg.dst, msg.src, 0xC0, msg.cmdSet, msg.cmdId, new byte[] { 7 });
            reply.seq = msg.seq;
            // ReadLoop skips the 0x00, then the 0x55 whose header has a wrong CRC-8, then 0E, 04
            // and 00 one byte at a time. The 9-byte first read leaves only 4 bytes of the real
            // 14-byte frame, so the parser keeps them until the second read completes the frame.
            byte[] bytes = new byte[] { 0x00, 0x55, 0x0E, 0x04, 0x00 }.Concat(reply.ToBytes()).ToArray();
            lock (reads)
            {
                reads.Enqueue(bytes[..9]);
                reads.Enqueue(bytes[9..]);
            }
        }

        public override int Read(byte[] buffer, int offset, int length)
        {
            lock (reads)
            {
                // Returning -1 tells ReadLoop there is no data yet, not that an error occurred.
                if (reads.Count == 0)
                    return -1;
                byte[] bytes = reads.Dequeue();
                bytes.CopyTo(buffer, offset);
                return bytes.Length;
            }
        }
    }

    [Fact]
    public void ReplyIsFoundPastStrayBytesAndInPieces()
    {
        Msg reply = new MsgParser(new PiecesConnection()).Send(new Msg("1001", "2801", 0x40, 0x00, 0x5A, new byte[] { 1 }));
        Assert.Equal("2801->1001 cmd-set=00 cmd-id=5A data 07", reply.ToString());
    }
}

public class ConnectionRetryTests
{
    // Opens at the third try only; a read before that throws, as a closed port's does.
    class LateConnection : ConnectionRetry
    {
        int opens;

        public override bool OpenConnection()
        {
            // Only the third call reports the link as open.
            return ++opens == 3;
        }

        public override int RawRead(byte[] buffer, int offset, int length)
        {
            return opens == 3 ? 1 : throw new IOException();
        }
    }

    [Fact]
    public void OpenThatFailsIsWaitedOnAndRetried()
    {
        DateTime start = DateTime.UtcNow;
        Assert.Equal(1, new LateConnection().Read(new byte[1], 0, 1));
        // The read can pass only after the two failed opens, and the assertion checks that they
        // took at least 2 seconds in all.
        Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(2));
    }
}
