using System;
using UnityStandIn;

namespace MoxiPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var scene = args.Length > 0 ? args[0] : "";
            Engine.Reset();
            switch (scene)
            {
                case "studio":
                    StartUpdateServer();
                    Studio.Build();
                    break;
                case "vista":
                    if (Environment.GetEnvironmentVariable("MOXISDK_CHANNELS") == null) setenv("MOXISDK_CHANNELS", "0", 0);   // the suit on USB
                    StartUpdateServer();
                    Vista.Build();
                    break;
                default:
                    Console.Error.WriteLine("usage: dotnet run --project player -- <scene>");
                    return 2;
            }
            TextScreen.Run(Console.In);
            return 0;
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>The update server stand-in, unless MOXI_FIRMWARE_URL points elsewhere on this machine.</summary>
        static void StartUpdateServer()
        {
            if (Environment.GetEnvironmentVariable("MOXI_FIRMWARE_URL") != null) return;
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new MoxiStandIn.FirmwareServer(port, MoxiStandIn.FirmwareServer.DefaultFolder);
            Environment.SetEnvironmentVariable("MOXI_FIRMWARE_URL", server.Url + "api");
        }
    }
}
