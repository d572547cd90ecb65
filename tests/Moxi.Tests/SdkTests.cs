/*
 * Drives the SDK directly, without a scene, against a MoxiSuit: the MoxiManager singleton for
 * connection and capture, and a UsbMoxiController for raw streams, device settings and firmware.
 * Callbacks from both are written as short strings into a locked list, and Saw and Until poll that
 * list or another condition every 20 ms until a real-time deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MoxiEnum;
using MoxiSdk.Model;
using MoxiStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The managed SDK (003), against the suit stand-in: the paths no scene takes.</summary>
    public class SdkTests : IDisposable
    {
        readonly MoxiSuit suit = new MoxiSuit();
        /// <summary>
        /// The singleton shared by all tests; the constructor reassigns its callbacks, so handlers
        /// set earlier are replaced.
        /// </summary>
        readonly MoxiManager sdk = MoxiManager.Instance;
        /// <summary>
        /// Filled from callbacks and read by the test thread, so Add and every read lock it.
        /// </summary>
        readonly List<string> events = new List<string>();

        public SdkTests()
        {
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", suit.SerialPorts);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", suit.WifiEndpoints);
            sdk.onConnected = (code, positions) => Add($"connected {code} {Names(positions)}");
            sdk.onDisconnected = () => Add("disconnected");
            sdk.onMoxiError = (type, code, positions) => Add($"error {type} {code} {Names(positions)}");
            sdk.onInitializationFinish = r => Add($"initialized {r}");
            sdk.onCalibrationStatusChange = null;   // no scene of another test hears this one's suit
            sdk.onReceiveMotionData = null;
        }

        public void Dispose()
        {
            // Null unless the test called Connected.
            controller?.Disconnect();
            sdk.Disconnect();
            suit.Dispose();
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", null);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", null);
        }

        /// <summary>
        /// Kept so that Dispose can disconnect it.
        /// </summary>
        UsbMoxiController controller;

        /// <summary>003's USB controller connected to the suit, as a caller of the SDK's public face holds it.</summary>
        UsbMoxiController Connected()
        {
            controller = new UsbMoxiController();
            controller.onConnected = (code, positions) => Add($"controller {code}");
            controller.onDeviceError = (type, code, data) => Add($"device {type} {code}");
            controller.Connect();
            // Waits up to 6 seconds for the controller to report Success.
            Assert.True(Saw("controller Success"), string.Join("; ", events));
            return controller;
        }

        /// <summary>
        /// Both acknowledgements must appear; callers clear events before the command, so older
        /// acknowledgements don't count.
        /// </summary>
        bool BothGarmentsAcknowledged() => Saw("device Upper NoErrorAndCommandCompleted") && Saw("device Lower NoErrorAndCommandCompleted");

        /// <summary>
        /// A null position list prints as "-", which gives strings such as "connected Success -".
        /// </summary>
        static string Names(MoxiPosition[] p) => p == null ? "-" : string.Join(",", p);
        void Add(string e) { lock (events) events.Add(e); }
        bool Saw(string e, int ms = 6000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // Returns false once the deadline passes without a further check; Until below makes
            // one last check.
            while (DateTime.UtcNow < end) { lock (events) if (events.Contains(e)) return true; Thread.Sleep(20); }
            return false;
        }
        static bool Until(Func<bool> f, int ms = 6000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { if (f()) return true; Thread.Sleep(20); }
            return f();
        }

        [Fact]
        public void NoUsbSuitGivesNoDeviceThenWifiConnects()
        {
            // With no serial ports published, the USB attempt reports Error_NoDevice with no
            // positions.
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", null);
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Error_NoDevice -"));
            Assert.False(sdk.IsDeviceConnected);
            sdk.ConnectWifiDevice();
            Assert.True(Saw("connected Success -"));
        }

        [Fact]
        public void AGarmentWhoseVersionIsNoNumberStillConnects()
        {
            // A firmware version that is not a number; Connected still requires Success.
            suit.Upper.Firmware = suit.Lower.Firmware = "B1A";
            Connected();
        }

        [Fact]
        public void ALinkLostWhileCapturingIsReportedAsADisconnection()
        {
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartMotionCapture();
            Assert.True(Saw("initialized Good"));
            // Both garments are unplugged during capture; the Upper garment reports its five
            // sensors as disconnected before the link drops.
            suit.Upper.Unplug();
            suit.Lower.Unplug();
            Assert.True(Saw("error Upper SensorDisconnect Chest,LeftForearm,LeftArm,RightForearm,RightArm"), string.Join("; ", events));
            Assert.True(Saw("disconnected"), string.Join("; ", events));
            Assert.Equal(DeviceLinkStatus.NoLink, sdk.DeviceLinkStatus);
        }

        [Fact]
        public void RawSensorAndEngineerDataStreamUntilStopped()
        {
            var c = Connected();
            var got = new List<(MoxiDeviceType type, byte[] data)>();
            void Got(MoxiDeviceType type, byte[] data) { lock (got) got.Add((type, (byte[])data.Clone())); }
            c.onReceivedRawData = Got;
            c.onReceivedSensorData = Got;
            c.onReceivedEnginnerData = Got;
            // Each row holds start and stop, a check of one frame's shape and the part compared
            // over time. A raw frame is 102 bytes framed by 0xFE and 0xEF and is compared by its
            // 90 bytes from offset 4. A sensor frame is 192 bytes, compared by 180 bytes from
            // offset 4. An engineer record is text of 21 comma-separated fields, compared after
            // its first field.
            var streams = new (Action start, Action stop, Func<byte[], bool> isOne, Func<byte[], string> values)[]
            {
                (c.StartRawData, c.StopRawData, d => d.Length == 102 && d[0] == 0xFE && d[101] == 0xEF, d => Convert.ToHexString(d, 4, 90)),
                (c.StartSensorData, c.StopSensorData, d => d.Length == 192 && d[0] == 0xFE && d[191] == 0xEF, d => Convert.ToHexString(d, 4, 180)),
                (c.StartEnginnerData, c.StopEnginnerData, d => System.Text.Encoding.UTF8.GetString(d).Split(',').Length == 21, d => System.Text.Encoding.UTF8.GetString(d).Split(',', 2)[1]),
            };
            foreach (var (start, stop, isOne, values) in streams)
            {
                lock (got) got.Clear();
                start();
                // Waits for more than ten Upper frames and at least one Lower frame.
                Assert.True(Until(() => { lock (got) return got.Count(g => g.type == MoxiDeviceType.Upper) > 10 && got.Any(g => g.type == MoxiDeviceType.Lower); }));
                // Cleared so that only the acknowledgements of this stop are counted.
                lock (events) events.Clear();
                stop();   // acknowledged once each garment's stream before the stop has been read
                Assert.True(BothGarmentsAcknowledged(), string.Join("; ", events));
                lock (got)
                {
                    Assert.All(got, g => Assert.True(isOne(g.data), Convert.ToHexString(g.data)));
                    var upper = got.Where(g => g.type == MoxiDeviceType.Upper).ToList();
                    Assert.NotEqual(values(upper[0].data), values(upper.Last().data));   // the values change over time
                    got.Clear();
                }
                // After 300 ms nothing more may arrive, which shows the stream really stopped.
                Thread.Sleep(300);
                lock (got) Assert.Empty(got);
            }
        }

        [Fact]
        public void DeviceSettingsResetAndReinitialisationAreAcknowledged()
        {
            var c = Connected();
            Assert.Equal(2, c.GetDeviceCountByStatus(DeviceStatus.Connected));
            DeviceSetting setting = null;
            c.onChangeDeviceSettingFinish = s => setting = s;
            // ReverseFlag is set per garment, 1 for Upper and 0 for Lower, and the test waits for
            // the finish callback.
            c.ChangeDeviceSetting(DeviceSettingCommand.ReverseFlag, new Dictionary<MoxiDeviceType, byte> { [MoxiDeviceType.Upper] = 1, [MoxiDeviceType.Lower] = 0 });
            Assert.True(Until(() => setting != null));
            // Factory reset and reinitialisation must each be acknowledged by both garments.
            foreach (var command in new Action[] { c.FactoryReset, c.Reinitialize })
            {
                lock (events) events.Clear();
                command();
                Assert.True(BothGarmentsAcknowledged(), string.Join("; ", events));
            }
        }

        [Fact]
        public void FirmwareUpdatesBothGarmentsAndRepairsABrokenOne()
        {
            var image = System.IO.Path.GetTempFileName();
            // The bytes 0 to 299, so the image has known content.
            System.IO.File.WriteAllBytes(image, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());   // three packets
            try
            {
                var c = Connected();
                var progress = new System.Collections.Concurrent.ConcurrentDictionary<MoxiDeviceType, float>();
                Action<MoxiDeviceType> done = t => Add($"updated {t}");
                Action<MoxiDeviceType, string> failed = (t, e) => Add($"update failed {t} {e}");
                Action<MoxiDeviceType, float> progressed = (t, p) => progress[t] = p;
                Assert.True(c.StartUpdateDevice(image, done, failed, progressed));
                // Waits up to 20 seconds for each garment.
                Assert.True(Saw("updated Upper", 20000) && Saw("updated Lower", 20000), string.Join("; ", events));
                Assert.Equal(1f, progress[MoxiDeviceType.Lower]);
                // After the update, both garments are connected again.
                Assert.Equal(2, c.GetDeviceCountByStatus(DeviceStatus.Connected));

                // a garment whose firmware is broken answers from its boot loader
                c.Disconnect();
                suit.Upper.Bootloader = true;
                c.Connect();
                // An answer from the boot loader makes the connection report Error_DeviceBroken.
                Assert.True(Saw("controller Error_DeviceBroken"), string.Join("; ", events));
                lock (events) events.Clear();
                Assert.True(c.StartRepairDevice(image, done, failed, progressed));
                Assert.True(Saw("updated Upper", 20000), string.Join("; ", events));
                // Repair targets only the broken garment, so Lower, which is still healthy, is not
                // updated.
                Assert.DoesNotContain("updated Lower", events);
            }
            finally { System.IO.File.Delete(image); }
        }

    }
}
