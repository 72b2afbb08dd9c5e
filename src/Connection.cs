/*
 * Carries messages over a serial port or a TCP socket and reopens the link whenever a read fails.
 * Connection supplies do-nothing defaults, ConnectionRetry adds the retry loop and the connected
 * flag it shares with Write, and ConnectionSerial and ConnectionSocket supply the raw transport
 * and the open and close steps. The link is opened only inside Read, and Write just waits for the
 * flag. So a Read call must already have succeeded, or be running on another thread, before Write
 * can return.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;

namespace Duml
{
    public class Connection
    {
        //Override on subclass.
        public virtual void RawWrite(Msg msg) { }
        /// <summary>
        /// ConnectionRetry.Read treats only zero as a lost link, so this base -1 would be returned
        /// to the caller as is.
        /// </summary>
        public virtual int RawRead(byte[] buffer, int offset, int length) { return -1; }

        /// <summary>
        /// Defaults to true, so status lines and message dumps print unless a caller clears it.
        /// </summary>
        public bool debug = true;

        public virtual void Write(Msg msg)
        {
            if (debug)
                msg.PrintConsole();
        }

        /// <summary>
        /// Reads nothing: it waits a second and returns -1, so a caller looping on it polls once
        /// per second.
        /// </summary>
        public virtual int Read(byte[] buffer, int offset, int length)
        {
            Thread.Sleep(1000);
            return -1;
        }

        public virtual bool OpenConnection() { return true; }
        public virtual bool CloseConnection() { return true; }
    }

    /// <summary>
    /// Turns RawRead into a blocking read that opens the link on first use and reopens it after EOF
    /// or any exception, retrying once a second with no limit.
    /// </summary>
    public class ConnectionRetry : Connection
    {
        /// <summary>
        /// Set only by Read after a successful open, and cleared on EOF, on an exception or by
        /// CloseConnection; Write polls it.
        /// </summary>
        protected bool connected;
        /// <summary>
        /// Counts failed opens since the link was last lost; it is reset on each loss, so the
        /// long-wait warning can print again in a later outage.
        /// </summary>
        int count = 0;

        /// <summary>
        /// Never opens the link itself and sends with no retry, so an exception from RawWrite
        /// reaches the caller.
        /// </summary>
        public override void Write(Msg msg)
        {
            while (!connected) 
            {
                Thread.Sleep(1000);
            }
            RawWrite(msg);
        }

        /// <summary>
        /// Loops until RawRead returns nonzero, so the result is never 0; a negative value would
        /// also end the loop and be returned.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int length)
        {
            int read = 0;
            while (true)
            {
                if (!connected)
                {
                    try
                    {
                        if (OpenConnection())
                            connected = true; 
                        else
                            throw new Exception("The connection did not open.");
                            
                        if (debug)
                            Console.WriteLine("Connection active.");
                    }
                    catch (Exception)
                    {
                        count++;
                        // An open that throws or returns false is counted. The message prints once,
                        // on the 20th such failure, roughly twenty seconds in.
                        if (count == 20)
                            Console.WriteLine("Waited too long for the connection to restore.");
                        Thread.Sleep(1000);
                        continue;
                    }
                }
                try
                {
                    // A zero-byte read is taken as end of stream: the link is closed and reopened
                    // on the next pass instead of 0 being returned.
                    if ((read = RawRead(buffer, offset, length)) == 0)
                    {
                        if (debug)
                            Console.WriteLine("Connection lost (EOF).");
                        connected = false;
                        count = 0;
                        CloseConnection();
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    if (debug)
                        Console.WriteLine("Connection lost.");
                    connected = false;
                    count = 0;
                    CloseConnection();
                    continue;
                }
            }
            return read;
        }
    }

    public class ConnectionSerial : ConnectionRetry
    {
        SerialPort serialPort;

        // Port name is like "COM4"
        public ConnectionSerial(string port)
        {
            // Other serial settings keep their SerialPort defaults, and the port stays closed
            // until Read first calls OpenConnection.
            serialPort = new SerialPort();
            serialPort.BaudRate = 115200;
            serialPort.PortName = port;
        }

        public override void RawWrite(Msg msg)
        {
            Byte[] bytes = msg.ToBytes();
            serialPort.Write(bytes, 0, bytes.Length);
        }

        public override int RawRead(byte[] buffer, int offset, int length)
        {
            return serialPort.Read(buffer, offset, length);
        }

        public override bool OpenConnection()
        {
            try
            {
                // Any exception from Open becomes false, which Read turns into a counted failure
                // and a one-second wait.
                serialPort.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public override bool CloseConnection()
        {
            if (serialPort.IsOpen)
                serialPort.Close();
            // Clearing connected here also holds any waiting Write until a later Read reopens the
            // port; the message prints even with debug off.
            connected = false;
            Console.WriteLine("Connection closed.");
            return true;
        }
    }

    /// <summary>
    /// CloseConnection stays the base no-op, so a lost socket is closed only by the next
    /// OpenConnection.
    /// </summary>
    public class ConnectionSocket : ConnectionRetry
    {
        Socket socket;
        string host;
        int port;

        public ConnectionSocket(string host, int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.host = host;
            this.port = port;
        }

        public override void RawWrite(Msg msg)
        {
            Byte[] bytes = msg.ToBytes();
            socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
        }

        public override int RawRead(byte[] buffer, int offset, int length)
        {
            return socket.Receive(buffer, offset, length, SocketFlags.None);
        }

        public override bool OpenConnection()
        {
            // Connect throws on failure, and Read catches that and retries after a second. A
            // socket connects once only, so each open connects a fresh one.
            socket.Close();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);
            return true;
        }
    }
}
