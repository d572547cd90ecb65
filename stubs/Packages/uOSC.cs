// Stand-in for uOSC (a Unity package, not served by a registry): a small working OSC 1.0 client and server over
// UDP. Messages carry int, float and string arguments; bundles carry a time tag and their elements.
// The client's changed address or port takes effect on the next send; the server hands what it received to
// onDataReceived on the main thread (Update).
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace uOSC
{
    public class Message
    {
        public string address;
        public object[] values;

        public Message(string address, params object[] values)
        {
            this.address = address;
            this.values = values ?? new object[0];
        }

        internal void Write(Stream s)
        {
            Osc.String(s, address);
            var tags = new StringBuilder(",");
            foreach (var v in values)
            {
                // Only int, float and string arguments are written; any other value throws, a null
                // one included. uOSC itself also carries byte arrays as blobs.
                if (v is int) tags.Append('i');
                else if (v is float) tags.Append('f');
                else if (v is string) tags.Append('s');
                else throw new ArgumentException("OSC cannot carry " + v?.GetType().Name);
            }
            Osc.String(s, tags.ToString());
            foreach (var v in values)
            {
                if (v is int i) Osc.Int(s, i);
                else if (v is float f) Osc.Int(s, BitConverter.SingleToInt32Bits(f));
                else Osc.String(s, (string)v);
            }
        }
    }

    public class Bundle
    {
        /// <summary>1: "immediately", as OSC 1.0 defines the time tag</summary>
        public ulong timestamp = 1;
        readonly List<Message> elements = new List<Message>();

        public void Add(Message message) => elements.Add(message);

        internal void Write(Stream s)
        {
            Osc.String(s, "#bundle");
            Osc.Int(s, (int)(timestamp >> 32));
            Osc.Int(s, (int)(timestamp & 0xFFFFFFFF));
            foreach (var m in elements)
            {
                var inner = new MemoryStream();
                m.Write(inner);
                Osc.Int(s, (int)inner.Length);
                inner.WriteTo(s);
            }
        }
    }

    static class Osc
    {
        /// <summary>The messages of a packet (a message or a bundle, bundles nested).</summary>
        public static void Parse(byte[] p, int start, int end, ConcurrentQueue<Message> into)
        {
            int i = start;
            string address = ReadString(p, ref i);
            if (address == "#bundle")
            {
                i += 8;
                while (i + 4 <= end)
                {
                    int size = ReadInt(p, ref i);
                    Parse(p, i, i + size, into);
                    i += size;
                }
                return;
            }
            string tags = ReadString(p, ref i);
            var values = new List<object>();
            foreach (char t in tags.Substring(1))
            {
                if (t == 'i') values.Add(ReadInt(p, ref i));
                else if (t == 'f') values.Add(BitConverter.Int32BitsToSingle(ReadInt(p, ref i)));
                else if (t == 's') values.Add(ReadString(p, ref i));
            }
            into.Enqueue(new Message(address, values.ToArray()));
        }

        static int ReadInt(byte[] p, ref int i)
        {
            int v = (p[i] << 24) | (p[i + 1] << 16) | (p[i + 2] << 8) | p[i + 3];
            i += 4;
            return v;
        }

        static string ReadString(byte[] p, ref int i)
        {
            int end = Array.IndexOf(p, (byte)0, i);
            string s = Encoding.UTF8.GetString(p, i, end - i);
            i = end + 1;
            i += (4 - i % 4) % 4;
            return s;
        }

        public static void Int(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        public static void String(Stream s, string v)
        {
            var b = Encoding.UTF8.GetBytes(v);
            s.Write(b, 0, b.Length);
            for (int n = 4 - b.Length % 4; n > 0; n--) s.WriteByte(0);
        }
    }

    [Serializable] public class ClientStartEvent : UnityEvent<string, int> { }
    [Serializable] public class ClientStopEvent : UnityEvent<string, int> { }

    public class uOscClient : MonoBehaviour
    {
        public string address = "127.0.0.1";
        public int port = 3333;
        public ClientStartEvent onClientStarted = new ClientStartEvent();
        public ClientStopEvent onClientStopped = new ClientStopEvent();

        UdpClient udp;
        string openAddress;
        int openPort;

        void OnEnable() => StartClient();
        void OnDisable() => StopClient();

        public void StartClient()
        {
            if (udp != null) return;
            udp = new UdpClient();
            openAddress = address;
            openPort = port;
            onClientStarted.Invoke(address, port);
        }

        public void StopClient()
        {
            if (udp == null) return;
            udp.Dispose();
            udp = null;
            onClientStopped.Invoke(openAddress, openPort);
        }

        public void Send(string address, params object[] values) => Send(new Message(address, values));
        public void Send(Message message) => Send(s => message.Write(s));
        public void Send(Bundle bundle) => Send(s => bundle.Write(s));

        void Send(Action<Stream> write)
        {
            if (udp == null || openAddress != address || openPort != port)
            {
                StopClient();
                StartClient();
            }
            var s = new MemoryStream();
            write(s);
            try { udp.Send(s.ToArray(), (int)s.Length, address, port); }
            catch (SocketException e) { Debug.LogWarning("uOSC: " + e.Message); }
        }
    }

    [Serializable] public class DataReceiveEvent : UnityEvent<Message> { }

    public class uOscServer : MonoBehaviour
    {
        public int port = 3333;
        public DataReceiveEvent onDataReceived = new DataReceiveEvent();

        UdpClient udp;
        int openPort;
        readonly ConcurrentQueue<Message> received = new ConcurrentQueue<Message>();

        void OnEnable() => StartServer();
        void OnDisable() => StopServer();

        public void StartServer()
        {
            if (udp != null) return;
            openPort = port;
            // This stub's server binds to the loopback address only, so packets sent from other
            // machines never arrive; uOSC's server listens on all interfaces.
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            var socket = udp;
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    byte[] packet;
                    try { packet = socket.Receive(ref from); }
                    catch (Exception) { return; }
                    try { Osc.Parse(packet, 0, packet.Length, received); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void StopServer()
        {
            udp?.Dispose();
            udp = null;
        }

        void Update()
        {
            if (udp != null && openPort != port) { StopServer(); StartServer(); }
            while (received.TryDequeue(out var m)) onDataReceived.Invoke(m);
        }
    }

}
