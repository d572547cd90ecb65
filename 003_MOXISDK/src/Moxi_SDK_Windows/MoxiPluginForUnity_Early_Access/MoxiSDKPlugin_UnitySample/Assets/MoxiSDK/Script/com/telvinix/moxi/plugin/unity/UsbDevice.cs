/*
 * Wraps one link to the suit behind serial-port-like calls. Open picks TCP when PortName has the
 * tcp prefix and a 115200-baud serial port otherwise, and Read, ReadByte, ReadLine and Write then
 * go to whichever is open. Failures are mapped to three kinds: a timeout, an IOException for a
 * lost link, or an InvalidOperationException once Close has run. Write and Close take turns on one
 * lock, while Read checks the volatile closed flag. UpdateFW runs a firmware transfer on top of
 * Write and Read.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Com.Telvinix.Moxi.Plugin.Unity
{
    /// <summary>
    /// The suit's byte stream: a USB serial port, or for Wi-Fi ("tcp://host:port") the same bytes over TCP.
    /// Reads time out (TimeoutException); a lost link is an IOException.
    /// </summary>
    internal class UsbDevice : IDisposable
    {
        const string TcpPrefix = "tcp://";
        const int BaudRate = 115200;
        const int FirmwareChunkSize = 128;

        private SerialPort serial;
        private TcpClient tcp;
        private NetworkStream stream;
        private int readTimeout = 500;
        private volatile bool closed;
        /// <summary>
        /// Holds the bytes of a TCP line read so far, so a line cut short by a timeout is continued
        /// by the next ReadLine.
        /// </summary>
        private readonly StringBuilder line = new StringBuilder();

        internal string PortName { get; }

        internal UsbDevice(string portName)
        {
            PortName = portName;
        }

        internal bool IsOpen
        {
            get { return serial != null ? serial.IsOpen : tcp != null && tcp.Connected; }
        }

        internal int ReadTimeout
        {
            get { return readTimeout; }
            set
            {
                // The value is kept so that Open applies it to a port or stream opened later.
                readTimeout = value;
                if (serial != null) serial.ReadTimeout = value;
                if (stream != null) stream.ReadTimeout = value;
            }
        }

        internal void Open()
        {
            closed = false;
            if (PortName.StartsWith(TcpPrefix))
            {
                var endpoint = PortName.Substring(TcpPrefix.Length).Split(':');
                tcp = new TcpClient();
                tcp.Connect(endpoint[0], int.Parse(endpoint[1]));
                // This turns off Nagle's algorithm, so short command packets go out at once.
                tcp.NoDelay = true;
                stream = tcp.GetStream();
                stream.ReadTimeout = readTimeout;
                return;
            }
            serial = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = readTimeout,
                WriteTimeout = 2000,
                NewLine = "\n",
            };
            serial.Open();
        }

        // a write and a close of a serial port on two threads can leave the write waiting forever on Linux:
        // they take turns
        private readonly object writeLock = new object();

        internal void Close()
        {
            lock (writeLock)
            {
                // Because closed is set inside the lock, a Write that follows fails with
                // IOException, and a Read that fails because of this close reports
                // InvalidOperationException.
                closed = true;
                serial?.Close();
                stream?.Close();
                tcp?.Close();
            }
        }

        public void Dispose()
        {
            serial?.Dispose();
            tcp?.Dispose();
            serial = null;
            tcp = null;
            stream = null;
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                lock (writeLock)
                {
                    if (closed) throw new IOException("closed");
                    if (serial != null) serial.Write(buffer, offset, count);
                    else if (stream != null) stream.Write(buffer, offset, count);
                    else throw new IOException("not open");
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                // Serial timeouts, disposed objects and similar failures become IOException, so
                // callers catch one type; IOExceptions pass through unchanged.
                throw new IOException(e.Message, e);
            }
        }

        internal int Read(byte[] buffer, int offset, int count)
        {
            if (serial != null)
            {
                // A port that fails while we have not closed it becomes an IOException. A timeout
                // on a rooted path such as /dev/ttyUSB0 whose node is gone counts as an unplug,
                // while COM3 is not rooted and stays a timeout.
                try { return serial.Read(buffer, offset, count); }
                catch (InvalidOperationException e) when (!closed) { throw new IOException(e.Message, e); }
                catch (TimeoutException) when (Path.IsPathRooted(PortName) && !File.Exists(PortName)) { throw Unplugged(); }
            }
            if (stream == null || closed) throw new InvalidOperationException("closed");
            try
            {
                int n = stream.Read(buffer, offset, count);
                // A zero-byte read means the suit ended the stream; after our own Close the 0 is
                // returned as is.
                if (n == 0 && !closed) throw new IOException("the suit closed the connection");
                return n;
            }
            catch (IOException e) when (e.InnerException is SocketException s && s.SocketErrorCode == SocketError.TimedOut)
            {
                // NetworkStream reports a read timeout as an IOException over a SocketException;
                // rethrowing it as TimeoutException makes TCP time out the same way serial does.
                throw new TimeoutException("read timed out", e);
            }
            catch (Exception e) when (closed && !(e is InvalidOperationException))
            {
                // Errors after Close, such as those from the disposed stream, are reported as a
                // close rather than a lost link.
                throw new InvalidOperationException("closed", e);
            }
        }

        // a USB serial device's node goes away when it is unplugged (a port named as on Windows has no node)
        IOException Unplugged()
        {
            return new IOException(PortName + " is gone");
        }

        internal int ReadByte()
        {
            byte[] one = new byte[1];
            Read(one, 0, 1);
            return one[0];
        }

        internal string ReadLine()
        {
            if (serial != null)
            {
                try { return serial.ReadLine(); }
                catch (InvalidOperationException e) when (!closed) { throw new IOException(e.Message, e); }
                catch (TimeoutException) when (Path.IsPathRooted(PortName) && !File.Exists(PortName)) { throw Unplugged(); }
            }
            while (true)
            {
                int b = ReadByte();
                // The newline is dropped, and each byte becomes one char, so a trailing carriage
                // return stays in the string.
                if (b == '\n')
                {
                    string s = line.ToString();
                    line.Clear();
                    return s;
                }
                line.Append((char)b);
            }
        }

        /// <summary>
        /// Sends the firmware file to the bootloader in frames FE len B0 data EF, each acknowledged by 1E 05 00 00 E1.
        /// </summary>
        internal bool UpdateFW(string filePath, Action<string> onError, Action<float> onProgress)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                onError(e.Message);
                return false;
            }
            byte[] ack = new byte[5];
            // A 300-byte image goes out in frames of 128, 128 and 44 bytes; an empty image sends
            // nothing and returns true.
            for (int offset = 0; offset < image.Length; offset += FirmwareChunkSize)
            {
                int n = Math.Min(FirmwareChunkSize, image.Length - offset);
                byte[] frame = new byte[n + 4];
                frame[0] = 0xFE;
                // The length byte counts B0 plus the data, so it is 129 for a full frame, whose
                // array is 132 bytes long.
                frame[1] = (byte)(n + 1);
                frame[2] = 0xB0;
                Array.Copy(image, offset, frame, 3, n);
                frame[n + 3] = 0xEF;
                try
                {
                    Write(frame, 0, frame.Length);
                    // the boot loader's calls for the image may still stand before the acknowledgement
                    do Read(ack, 0, 1); while (ack[0] != 0x1E);
                    // Read may return fewer bytes than asked for, so the other four bytes of the
                    // acknowledgement are read in a loop.
                    int got = 1;
                    while (got < ack.Length) got += Read(ack, got, ack.Length - got);
                }
                catch (Exception e)
                {
                    onError(e.Message);
                    return false;
                }
                // Besides the leading 1E, only the third byte is checked, and it must be zero.
                if (ack[0] != 0x1E || ack[2] != 0)
                {
                    onError("firmware packet refused");
                    return false;
                }
                // For the 300-byte image, progress goes 0.43, 0.85, then 1, after each
                // acknowledged frame.
                onProgress((float)(offset + n) / image.Length);
            }
            return true;
        }
    }
}
