using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MoxiSdk.Connector
{
    /// <summary>
    /// Finds the suit's ports: the serial ports of USB id 0483:5740 and those the MOXI_SERIAL_PORTS setting names,
    /// or for Wi-Fi the endpoints the MOXI_WIFI_SUIT setting names (host:port, comma separated).
    /// </summary>
    internal static class UsbHelper
    {
        const string VendorId = "0483";
        const string ProductId = "5740";

        internal static bool wifi = false;

        internal static List<string> GetIxrobexComPort()
        {
            if (wifi)
            {
                return Setting("MOXI_WIFI_SUIT").Select(e => "tcp://" + e).ToList();
            }
            List<string> ports = new List<string>();
            // Without /sys/class/tty, only the ports named in MOXI_SERIAL_PORTS are returned.
            if (Directory.Exists("/sys/class/tty"))
            {
                foreach (string tty in Directory.GetDirectories("/sys/class/tty"))
                {
                    string dir = Path.Combine(tty, "device");
                    // Walks up at most four levels from the tty's device directory, and the first
                    // directory that holds idVendor decides the match either way. For a USB ACM
                    // port, the interface directory has no idVendor but its parent USB device
                    // does.
                    for (int up = 0; up < 4 && Directory.Exists(dir); up++, dir = Path.Combine(dir, ".."))
                    {
                        string vendor = Path.Combine(dir, "idVendor");
                        if (!File.Exists(vendor)) continue;
                        if (File.ReadAllText(vendor).Trim() == VendorId && File.ReadAllText(Path.Combine(dir, "idProduct")).Trim() == ProductId)
                            ports.Add("/dev/" + Path.GetFileName(tty));
                        break;
                    }
                }
            }
            ports.AddRange(Setting("MOXI_SERIAL_PORTS"));
            return ports;
        }

        static IEnumerable<string> Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name) ?? "";
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
        }
    }
}
