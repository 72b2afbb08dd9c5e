using System;
using System.Collections.Generic;
using System.Threading;

namespace Duml
{
    // Sends messages over a connection and hands each reply to the Send waiting for it.
    public class MsgParser
    {
        public Connection connection;
        // The replies by sequence number: null while the Send still waits.
        Dictionary<ushort, Msg> replies = new Dictionary<ushort, Msg>();

        public MsgParser(Connection connection)
        {
            this.connection = connection;
            // The reading thread is what opens a ConnectionRetry link.
            Thread thread = new Thread(ReadLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        // Returns the reply, or null when none came within timeout ms after the write.
        public Msg Send(Msg msg, int timeout = 1000)
        {
            lock (replies)
                replies[msg.seq] = null;
            connection.Write(msg);
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            int left;
            lock (replies)
            {
                while (replies[msg.seq] == null &&
                    (left = (int)Math.Ceiling((end - DateTime.UtcNow).TotalMilliseconds)) > 0)
                    Monitor.Wait(replies, left);
                Msg reply = replies[msg.seq];
                replies.Remove(msg.seq);
                return reply;
            }
        }

        void ReadLoop()
        {
            // A frame is at most 1023 bytes, so what waits for its rest leaves room to read.
            byte[] buffer = new byte[4096];
            int count = 0;
            while (true)
            {
                int read = connection.Read(buffer, count, buffer.Length - count);
                // -1 (the base Connection) is no data, not an error.
                if (read <= 0)
                    continue;
                count += read;
                int start = 0;
                while (start < count)
                {
                    int length = Msg.FrameLength(buffer, start, count - start);
                    // A frame cut short waits for the rest.
                    if (length == 0 || length > count - start)
                        break;
                    Msg msg = Msg.FromBytes(buffer, start, count - start);
                    if (msg == null)
                    {
                        // No frame starts here: skip to the next byte.
                        start++;
                        continue;
                    }
                    start += length;
                    lock (replies)
                    {
                        if ((msg.cmdType & 0x80) != 0 && replies.ContainsKey(msg.seq))
                        {
                            replies[msg.seq] = msg;
                            Monitor.PulseAll(replies);
                        }
                    }
                }
                Array.Copy(buffer, start, buffer, 0, count - start);
                count -= start;
            }
        }
    }
}
