/*
 * Picks a scene from the first argument and starts the local suit and update servers it needs,
 * unless environment variables already point elsewhere. It then builds the scene and runs the text
 * screen on standard input until that returns. MOXI_SERIAL_PORTS and MOXI_WIFI_SUIT are the
 * variables UsbHelper reads for its ports.
 */
using System;
using UnityStandIn;

namespace MoxiPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Running with no argument falls through to the usage message and exit code 2.
            var scene = args.Length > 0 ? args[0] : "";
            Engine.Reset();
            switch (scene)
            {
                case "studio":
                    StartUpdateServer();
                    Studio.Build();
                    break;
                case "vista":
                    // libc setenv writes the native process environment, which .NET's
                    // SetEnvironmentVariable does not change on Unix. Overwrite 0 keeps any value
                    // already present.
                    if (Environment.GetEnvironmentVariable("MOXISDK_CHANNELS") == null) setenv("MOXISDK_CHANNELS", "0", 0);   // the suit on USB
                    StartUpdateServer();
                    Vista.Build();
                    break;
                case "sample":
                    StartSuit();
                    Sample.Build();
                    break;
                default:
                    Console.Error.WriteLine("usage: dotnet run --project player -- <scene>");
                    return 2;
            }
            TextScreen.Run(Console.In);
            suit?.Dispose();   // its ports' folder goes with it
            return 0;
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Held in a static field so the one-shot timer is not garbage-collected before it fires.
        /// </summary>
        static System.Threading.Timer failTimer;
        static MoxiStandIn.MoxiSuit suit;

        /// <summary>The suit stand-in on a pseudo-terminal per garment and TCP, unless MOXI_SERIAL_PORTS points elsewhere.</summary>
        static void StartSuit()
        {
            if (Environment.GetEnvironmentVariable("MOXI_SERIAL_PORTS") != null) return;
            suit = new MoxiStandIn.MoxiSuit();
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", suit.SerialPorts);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", suit.WifiEndpoints);
            // MOXI_SUIT_FAIL=SECONDS:BITS: after that time the upper garment's sensors of those bits fail
            var fail = Environment.GetEnvironmentVariable("MOXI_SUIT_FAIL")?.Split(':');
            // For example, MOXI_SUIT_FAIL=2.5:3 sets FailSensors to 3 after 2500 ms. The seconds
            // parse with the invariant culture, and a period of -1 means the timer fires once. The
            // bits must fit in a byte.
            if (fail?.Length == 2)
                failTimer = new System.Threading.Timer(_ => suit.Upper.FailSensors = byte.Parse(fail[1]), null, (int)(float.Parse(fail[0], System.Globalization.CultureInfo.InvariantCulture) * 1000), -1);
        }

        /// <summary>The update server stand-in, unless MOXI_FIRMWARE_URL points elsewhere on this machine.</summary>
        static void StartUpdateServer()
        {
            if (Environment.GetEnvironmentVariable("MOXI_FIRMWARE_URL") != null) return;
            // Binding port 0 lets the system pick a free loopback port, which is read back and
            // then released for FirmwareServer to listen on.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new MoxiStandIn.FirmwareServer(port, MoxiStandIn.FirmwareServer.DefaultFolder);
            Environment.SetEnvironmentVariable("MOXI_FIRMWARE_URL", server.Url + "api");
            // MOXI_UPDATE_URL is set only when it is absent, while a set MOXI_FIRMWARE_URL skips
            // the whole method.
            if (Environment.GetEnvironmentVariable("MOXI_UPDATE_URL") == null) Environment.SetEnvironmentVariable("MOXI_UPDATE_URL", server.Url + "moxi-vista");
        }
    }
}
