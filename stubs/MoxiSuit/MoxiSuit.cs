// Stand-in for the MOXI suit (a device): each garment (upper, lower) answers 003's serial protocol on a
// pseudo-terminal (its slave is the "serial port" the host opens) and on a TCP port (the Wi-Fi path).
// It answers device information, registration code, sensor check, calibration notices, the initial pose,
// 95-byte motion, 185-byte raw-motion, 102-byte raw-data and 192-byte sensor-data packets and engineer-data
// text lines whose values change over time, acknowledgements, error packets when asked (FailSensors), and a
// firmware update through its boot loader. Packet layouts: see MoxiManager and the packet writers below.
// Start: dotnet run --project stubs/MoxiSuit -- [wifi-port]; it prints the settings that point the SDK at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MoxiStandIn
{
    public sealed class MoxiSuit : IDisposable
    {
        public readonly Garment Upper, Lower;

        /// <summary>A suit of both garments; wifiPort 0 opens no Wi-Fi socket, -1 takes free ports.</summary>
        public MoxiSuit(int wifiPort = -1, bool usb = true)
        {
            Upper = new Garment(1, usb, wifiPort < 0 ? 0 : wifiPort, wifiPort != 0);
            Lower = new Garment(2, usb, wifiPort <= 0 ? 0 : wifiPort + 1, wifiPort != 0);
        }

        /// <summary>The serial ports, for the MOXI_SERIAL_PORTS setting.</summary>
        public string SerialPorts => string.Join(",", new[] { Upper.SerialPort, Lower.SerialPort });
        /// <summary>The Wi-Fi endpoints, for the MOXI_WIFI_SUIT setting.</summary>
        public string WifiEndpoints => string.Join(",", new[] { Upper.WifiEndpoint, Lower.WifiEndpoint });

        public void Dispose()
        {
            Upper.Dispose();
            Lower.Dispose();
        }

        public static void Main(string[] args)
        {
            using var suit = new MoxiSuit(args.Length > 0 ? int.Parse(args[0]) : 7100);
            Console.WriteLine($"MOXI_SERIAL_PORTS={suit.SerialPorts}");
            Console.WriteLine($"MOXI_WIFI_SUIT={suit.WifiEndpoints}");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>One garment: five sensors on one serial port and one socket.</summary>
    public sealed class Garment : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern int close(int fd);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int type;   // 1 upper, 2 lower
        int master = -1;
        readonly string link;
        readonly TcpListener listener;
        Stream socket;
        readonly object writeLock = new object();
        volatile bool running = true;
        Thread stream;
        volatile int streamKind;   // 0 none, 1 raw data, 2 motion, 4 sensor data, 5 calibration, 6 raw motion, 0xD0 engineer data
        readonly DateTime start = DateTime.UtcNow;

        /// <summary>Sensor bits that fail: an error packet is sent when a stream starts.</summary>
        public byte FailSensors;
        /// <summary>The InitializationResult sent when the initial pose is taken (0 Good, 1 Poor, 2 Bad).</summary>
        public byte PoseResult;
        /// <summary>The garment runs its boot loader (its firmware is broken, or an update has begun).</summary>
        public volatile bool Bootloader;
        /// <summary>The firmware version the garment reports.</summary>
        public string Firmware = "B10";
        volatile int firmwarePackets;
        DateTime lastFirmwarePacket;
        public string SerialPort { get; }
        public string WifiEndpoint { get; }
        public int PacketsSent;

        internal Garment(int type, bool usb, int port, bool wifi)
        {
            this.type = type;
            if (usb)
            {
                master = posix_openpt(O_RDWR | O_NOCTTY);
                if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("no pseudo-terminal");
                var t = new byte[256];
                tcgetattr(master, t);
                cfmakeraw(t);
                tcsetattr(master, 0, t);
                // the port's name is a link that goes away when the cable is pulled, as a USB serial device's node does
                link = Path.Combine(Path.GetTempPath(), $"moxi-suit-{Environment.ProcessId}-{Guid.NewGuid():N}", "ttyMOXI" + type);
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                File.CreateSymbolicLink(link, Marshal.PtrToStringAnsi(ptsname(master)));
                SerialPort = link;
                int fd = master;
                new Thread(() => Serve(new PtyStream(fd, this))) { IsBackground = true }.Start();
            }
            if (wifi)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                WifiEndpoint = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(Accept) { IsBackground = true }.Start();
            }
            new Thread(BootLoader) { IsBackground = true }.Start();
        }

        /// <summary>The cable is pulled: the serial port and the socket go away.</summary>
        public void Unplug()
        {
            running = false;
            streamKind = 0;
            if (link != null) try { Directory.Delete(Path.GetDirectoryName(link), true); } catch (Exception) { }
            if (master >= 0) { close(master); master = -1; }
            try { socket?.Dispose(); } catch (Exception) { }
            listener?.Stop();
        }

        public void Dispose() => Unplug();

        void Accept()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                var s = client.GetStream();
                new Thread(() => Serve(s)) { IsBackground = true }.Start();
            }
        }

        // ---------- the protocol ----------
        void Serve(Stream s)
        {
            socket = s;
            var frame = new List<byte>();
            var one = new byte[1];
            while (running)
            {
                int n;
                try { n = s.Read(one, 0, 1); }
                catch (Exception) { if (!running) return; Thread.Sleep(50); continue; }
                if (n == 0) { if (s is PtyStream) { Thread.Sleep(20); continue; } return; }
                byte b = one[0];
                if (frame.Count == 0 && b != 0xFE) continue;
                frame.Add(b);
                if (frame.Count >= 2 && frame.Count == frame[1] + 3)
                {
                    var f = frame.ToArray();
                    frame.Clear();
                    if (f[f.Length - 1] == 0xEF)
                    {
                        socket = s;
                        try { Handle(s, f); } catch (Exception) { }
                    }
                }
            }
        }

        void Send(Stream s, byte[] data)
        {
            lock (writeLock)
            {
                s.Write(data, 0, data.Length);
                s.Flush();
                PacketsSent++;
            }
        }

        void Line(Stream s, string text) => Send(s, Encoding.ASCII.GetBytes(text + "\n"));
        void Ack(Stream s, byte code = 0, byte data = 0) => Send(s, new byte[] { 0x1E, 0x05, code, data, 0xE1 });
        void Notify(Stream s, byte kind, byte b0) => Send(s, new byte[] { 0xFE, 0x08, kind, b0, 0, 0, 0, 0xEF });

        void Handle(Stream s, byte[] f)
        {
            byte a = f[2], b = f.Length > 4 ? f[3] : (byte)0;
            switch (a)
            {
                case 0xA1:   // device information: fw, hw, algorithm, garment; the boot loader answers its version
                    Line(s, Bootloader ? "BL_B05" : $"{Firmware},H1,A1,0{type}");
                    break;
                case 0xA2:   // registration code
                    Line(s, $"MX{type}REG00001");
                    break;
                case 0xA0:   // sensor check: a nibble for each sensor bit, 1 when it works, 0 when it failed
                    var check = new byte[] { 0xFE, 0x08, 0xA0, 0x11, 0x11, 0x11, 0x11, 0xEF };
                    for (int i = 0; i < 6; i++) if ((FailSensors >> i & 1) != 0) check[3 + i / 2] &= (byte)~(0xF << 4 * (i % 2));
                    Send(s, check);
                    break;
                case 0x01:   // start a stream
                    Stop();
                    streamKind = b;
                    stream = new Thread(() => Stream(s, b)) { IsBackground = true };
                    stream.Start();
                    break;
                case 0x02:   // stop a stream
                    Stop();
                    Ack(s);
                    break;
                case 0xA5:   // settings
                case 0xBC:
                case 0xBD:
                    Ack(s);
                    break;
                case 0xBA:   // a firmware update: the garment restarts in its boot loader
                    Ack(s);
                    Bootloader = true;
                    break;
                case 0xB0:   // a firmware packet
                    lastFirmwarePacket = DateTime.UtcNow;
                    firmwarePackets++;
                    Ack(s);
                    break;
            }
        }

        void Stop()
        {
            streamKind = 0;
            stream?.Join(1000);
            stream = null;
        }

        void Stream(Stream s, byte kind)
        {
            int k = kind;
            try
            {
                if (FailSensors != 0) Ack(s, 3, FailSensors);   // MoxiErrorCode.SensorDisconnect
                if (k == 5)
                {
                    // calibration: the sensors settle one by one
                    byte done = 0;
                    foreach (byte bit in new byte[] { 0x20, 0x02, 0x01, 0x08, 0x04 })
                    {
                        Thread.Sleep(150);
                        if (streamKind != k) return;
                        if ((FailSensors & bit) == 0) done |= bit;
                        Notify(s, 0xD1, done);
                    }
                    while (streamKind == k) Thread.Sleep(20);
                    return;
                }
                if (k == 2 || k == 6)
                {
                    Thread.Sleep(600);
                    if (streamKind != k) return;
                    Notify(s, 0xD0, PoseResult);   // the initial pose is taken
                }
                byte counter = 0, reported = FailSensors;
                while (streamKind == k)
                {
                    if (FailSensors != reported && (reported = FailSensors) != 0) Ack(s, 3, reported);   // a sensor fails while streaming
                    if (k == 0xD0) Line(s, EngineerLine(counter++));
                    else Send(s, k == 1 ? RawDataPacket(counter++) : k == 4 ? SensorDataPacket(counter++) : k == 6 ? RawMotionPacket(counter++) : MotionPacket(counter++));
                    Thread.Sleep(16);
                }
            }
            catch (Exception) { }
        }

        // each sensor turns about its own axis as a wearer moves: the arms and chest widely, the legs of a
        // standing wearer a little
        float[] Rotation(int sensor, double t)
        {
            double angle = (type == 1 ? 0.6 : 0.05) * Math.Sin(2 * Math.PI * 0.5 * t + sensor + type), h = angle / 2;
            var q = new float[] { (float)Math.Cos(h), 0, 0, 0 };
            q[1 + (sensor + type) % 3] = (float)Math.Sin(h);
            return q;
        }

        double Seconds => (DateTime.UtcNow - start).TotalSeconds;

        // a packet: FE, its length, a counter, the working sensors' bits, ..., EF
        byte[] Packet(int length, byte counter)
        {
            var p = new byte[length];
            p[0] = 0xFE; p[1] = (byte)length; p[2] = counter; p[3] = (byte)(0x2F & ~FailSensors); p[length - 1] = 0xEF;
            return p;
        }

        // a sensor's accelerometer (x, y, z: gravity plus the swing of the limb), gyroscope and magnetometer counts
        static short Raw(int sensor, int axis, double t) => (short)(axis switch
        {
            0 => 40 * Math.Sin(3 * t + sensor),
            1 => 40 * Math.Cos(3 * t + sensor),
            2 => 280,
            < 6 => 300 * Math.Cos(Math.PI * t + sensor + axis - 3),
            _ => 200 * Math.Cos(t + sensor + axis),
        });

        // 95 bytes: each sensor's rotation (w, x, y, z) from byte 6, the time in ms at 86
        byte[] MotionPacket(byte counter)
        {
            var p = Packet(95, counter);
            double t = Seconds;
            for (int i = 0; i < 5; i++)
            {
                var q = Rotation(i, t);
                for (int j = 0; j < 4; j++) BitConverter.GetBytes(q[j]).CopyTo(p, 6 + i * 16 + j * 4);
            }
            BitConverter.GetBytes((ulong)(t * 1000)).CopyTo(p, 86);
            return p;
        }

        // 185 bytes: 36 for each sensor from byte 4: its rotation, acceleration (floats) and gyroscope (shorts)
        byte[] RawMotionPacket(byte counter)
        {
            var p = Packet(185, counter);
            double t = Seconds;
            for (int i = 0; i < 5; i++)
            {
                int o = 4 + i * 36;
                var q = Rotation(i, t);
                for (int j = 0; j < 4; j++) BitConverter.GetBytes(q[j]).CopyTo(p, o + j * 4);
                for (int j = 0; j < 3; j++) BitConverter.GetBytes((float)Raw(i, j, t)).CopyTo(p, o + 16 + j * 4);
                for (int j = 0; j < 3; j++) BitConverter.GetBytes(Raw(i, j + 3, t)).CopyTo(p, o + 28 + j * 2);
            }
            return p;
        }

        // 102 bytes: each sensor's nine raw counts (accelerometer, gyroscope, magnetometer) as shorts from byte 4
        byte[] RawDataPacket(byte counter)
        {
            var p = Packet(102, counter);
            double t = Seconds;
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 9; j++) BitConverter.GetBytes(Raw(i, j, t)).CopyTo(p, 4 + i * 18 + j * 2);
            return p;
        }

        // 192 bytes: the same nine values of each sensor as floats from byte 4
        byte[] SensorDataPacket(byte counter)
        {
            var p = Packet(192, counter);
            double t = Seconds;
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 9; j++) BitConverter.GetBytes((float)Raw(i, j, t)).CopyTo(p, 4 + i * 36 + j * 4);
            return p;
        }

        // a text line: the counter, then each sensor's rotation (w, x, y, z)
        string EngineerLine(byte counter)
        {
            var line = new StringBuilder(counter.ToString());
            for (int i = 0; i < 5; i++) foreach (var v in Rotation(i, Seconds)) line.Append(',').Append(v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
            return line.ToString();
        }

        // the boot loader calls for the image (a byte each second) until the first packet comes, and starts the
        // application once no packet has come for half a second
        void BootLoader()
        {
            while (running)
            {
                Thread.Sleep(firmwarePackets == 0 ? 1000 : 100);
                if (!Bootloader) continue;
                try
                {
                    if (firmwarePackets == 0) Send(socket, new[] { (byte)'C' });
                    else if ((DateTime.UtcNow - lastFirmwarePacket).TotalMilliseconds > 500)
                    {
                        Bootloader = false;
                        firmwarePackets = 0;
                        Line(socket, "Jump to application after 1 second");
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>The master side of the pseudo-terminal as a stream.</summary>
        sealed class PtyStream : Stream
        {
            readonly int fd;
            readonly Garment owner;
            public PtyStream(int fd, Garment owner) { this.fd = fd; this.owner = owner; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                var tmp = new byte[count];
                nint n = read(fd, tmp, count);
                if (n < 0) throw new IOException("pty read: " + Marshal.GetLastWin32Error());   // EIO until the host opens the port
                Array.Copy(tmp, 0, buffer, offset, (int)n);
                return (int)n;
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                var tmp = new byte[count];
                Array.Copy(buffer, offset, tmp, 0, count);
                int done = 0;
                while (done < count)
                {
                    var rest = new byte[count - done];
                    Array.Copy(tmp, done, rest, 0, rest.Length);
                    nint n = write(fd, rest, rest.Length);
                    if (n < 0) throw new IOException("pty write: " + Marshal.GetLastWin32Error());
                    done += (int)n;
                }
            }
            public override void Flush() { }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => 0; set { } }
            public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
        }
    }
}
