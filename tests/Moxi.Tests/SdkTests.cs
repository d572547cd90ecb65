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
    /// <summary>The managed SDK (003) as 004 calls it, against the suit stand-in.</summary>
    public class SdkTests : IDisposable
    {
        readonly MoxiSuit suit = new MoxiSuit();
        readonly MoxiManager sdk = MoxiManager.Instance;
        readonly List<string> events = new List<string>();

        public SdkTests()
        {
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", suit.SerialPorts);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", suit.WifiEndpoints);
            sdk.onConnected = (code, positions) => Add($"connected {code} {Names(positions)}");
            sdk.onDisconnected = () => Add("disconnected");
            sdk.onMoxiError = (type, code, positions) => Add($"error {type} {code} {Names(positions)}");
            sdk.onInitializationFinish = r => Add($"initialized {r}");
            sdk.onCalibrationStatusChange = null;
            sdk.onReceiveMotionData = null;
        }

        public void Dispose()
        {
            sdk.Disconnect();
            suit.Dispose();
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", null);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", null);
        }

        static string Names(MoxiPosition[] p) => p == null ? "-" : string.Join(",", p);
        void Add(string e) { lock (events) events.Add(e); }
        bool Saw(string e, int ms = 6000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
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
        public void ConnectsOverUsbWithBothGarments()
        {
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"), string.Join("; ", events));
            Assert.Equal(DeviceLinkStatus.All, sdk.DeviceLinkStatus);
            Assert.True(sdk.IsDeviceConnected);
        }
    
        [Fact]
        public void ConnectsOverWifi()
        {
            sdk.ConnectWifiDevice();
            Assert.True(Saw("connected Success -"), string.Join("; ", events));
            Assert.Equal(DeviceLinkStatus.All, sdk.DeviceLinkStatus);
        }

        [Fact]
        public void NoUsbSuitGivesNoDeviceThenWifiConnects()
        {
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", null);
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Error_NoDevice -"));
            Assert.False(sdk.IsDeviceConnected);
            sdk.ConnectWifiDevice();
            Assert.True(Saw("connected Success -"));
        }

        [Fact]
        public void DisconnectAndALostConnectionAreReported()
        {
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.Disconnect();
            Assert.True(Saw("disconnected"));
            Assert.False(sdk.IsDeviceConnected);

            events.Clear();
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartMotionCapture();
            Assert.True(Saw("initialized Good"));
            suit.Upper.Unplug();
            suit.Lower.Unplug();
            Assert.True(Saw("error Upper SensorDisconnect Chest,LeftForearm,LeftArm,RightForearm,RightArm"), string.Join("; ", events));
            Assert.True(Saw("disconnected"), string.Join("; ", events));
            Assert.Equal(DeviceLinkStatus.NoLink, sdk.DeviceLinkStatus);
        }

        [Fact]
        public void CalibrationReportsEachSensorUntilAllAreDone()
        {
            var seen = new List<Dictionary<MoxiPosition, bool>>();
            sdk.onCalibrationStatusChange = s => { lock (seen) seen.Add(s); };
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartCalibration();
            Assert.Equal(DeviceRunningStatus.Calibration, sdk.DeviceRunningStatus);
            Assert.True(Until(() => { lock (seen) return seen.Count > 0 && seen.Last().Count == 10 && seen.Last().Values.All(v => v); }));
            lock (seen) Assert.Contains(seen, s => s.Values.Count(v => v) == 1);
            sdk.StopCalibration();
            Assert.Equal(DeviceRunningStatus.None, sdk.DeviceRunningStatus);
        }

        [Fact]
        public void MotionCaptureGivesItsResultThenMotionPerPosition()
        {
            suit.Lower.PoseResult = 1;
            int frames = 0;
            sdk.onReceiveMotionData = d => Interlocked.Increment(ref frames);
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartMotionCapture();
            Assert.True(Saw("initialized Poor"));
            Assert.Equal(DeviceRunningStatus.Motion, sdk.DeviceRunningStatus);
            Assert.True(Until(() => frames > 20));
            var a = sdk.GetMotionData();
            Thread.Sleep(200);
            var b = sdk.GetMotionData();
            Assert.NotEqual(a[MoxiPosition.LeftArm], b[MoxiPosition.LeftArm]);
            Assert.NotEqual(a[MoxiPosition.RightThigh], b[MoxiPosition.RightThigh]);
            Assert.Equal(MxMotionData.identity, b[MoxiPosition.Head]);   // no sensor there
            sdk.StopMotionCapture();
            Thread.Sleep(300);
            int after = frames;
            Thread.Sleep(300);
            Assert.Equal(after, frames);
        }

        [Fact]
        public void RawMotionGivesRawData()
        {
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartRawMotion();
            Assert.True(Saw("initialized Good"));
            Assert.True(Until(() => sdk.GetRawData()[MoxiPosition.Hip].accZ == 280f));
            Assert.Equal(DeviceRunningStatus.RawMotion, sdk.DeviceRunningStatus);
            sdk.StopRawMotion();
            Assert.Equal(DeviceRunningStatus.None, sdk.DeviceRunningStatus);
        }

        [Fact]
        public void SensorErrorIsReportedWithItsPositions()
        {
            suit.Upper.FailSensors = 0x04 | 0x20;
            sdk.ConnectUsbDevice();
            Assert.True(Saw("connected Success -"));
            sdk.StartMotionCapture();
            Assert.True(Saw("error Upper SensorDisconnect Chest,RightArm"), string.Join("; ", events));
        }

        [Fact]
        public void LogEventsCarryTheSdksMessages()
        {
            var logs = new List<string>();
            sdk.onReceiveLog = l => { lock (logs) logs.Add(l); };
            try
            {
                sdk.ConnectUsbDevice();
                Assert.True(Saw("connected Success -"), string.Join("\n", logs));
                lock (logs) Assert.Contains(logs, l => l.StartsWith("Device info : B10,H1,A1,0"));
            }
            finally { sdk.onReceiveLog = null; }
        }

        [Theory]
        [InlineData(MoxiDeviceType.Upper, 0x21, "Chest,LeftArm")]
        [InlineData(MoxiDeviceType.Lower, 0x0E, "LeftCalf,RightCalf,RightThigh")]
        [InlineData(MoxiDeviceType.Lower, 0x2F, "Hip,LeftCalf,LeftThigh,RightCalf,RightThigh")]
        public void ErrorBitsNameThePositions(MoxiDeviceType type, byte mask, string names)
        {
            Assert.Equal(names, Names(sdk.GetSensorPosition(type, mask)));
        }

        [Fact]
        public void QuaternionRulesOfMotionData()
        {
            var q = new MxMotionData(0.7071068f, 0.7071068f, 0, 0);
            var inv = new MxMotionData();
            MxMotionData.Inverse(q, ref inv);
            var r = new MxMotionData();
            MxMotionData.Multi(q, inv, ref r);
            Assert.Equal(1f, r.w, 5);
            MxMotionData.Slerp(new MxMotionData(), q, 0.5f, ref r);
            Assert.Equal(0.9238795f, r.w, 5);
            MxMotionData.NormalizeQuaternion(new MxMotionData(2, 0, 0, 0), ref r);
            Assert.Equal(MxMotionData.identity, r);
        }
    }
}
