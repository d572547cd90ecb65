using MoxiEnum;
using UnityEngine;
using Xunit;

namespace Moxi.Tests
{
    public class Part002Tests : SceneTest
    {
        [Fact]
        public void SettingsAreSavedAndReadBackAtTheNextStart()
        {
            Assert.Equal(SettingData.Default.vmcPort, MoxiVPrefs.GetSettingData().vmcPort);

            var data = MoxiVPrefs.GetSettingData();
            data.language = 0;
            data.vmcSender = true;
            data.vmcPort = 40000;
            data.vrcHeight = 1.55f;
            data.useDynamicTerrain = true;
            MoxiVPrefs.SetSettingData(data);

            UnityStandIn.Engine.Reset();   // a new start reads the prefs file again
            var read = MoxiVPrefs.GetSettingData();
            Assert.Equal(0, read.language);
            Assert.True(read.vmcSender);
            Assert.Equal(40000, read.vmcPort);
            Assert.Equal(1.55f, read.vrcHeight);
            Assert.True(read.useDynamicTerrain);

            MoxiVPrefs.DeleteSettingDate();
            Assert.False(MoxiVPrefs.GetSettingData().vmcSender);
        }

        [Fact]
        public void FailedSensorsAreDecodedFromTheErrorBits()
        {
            Assert.Equal(new[] { MoxiPosition.RightForearm, MoxiPosition.Chest },
                MOXIVistaUtil.GetSensorPosition(MoxiDeviceType.Upper, 0x21));
            Assert.Equal(new[] { MoxiPosition.LeftIndexMid, MoxiPosition.RightWrist },
                MOXIVistaUtil.GetSensorPosition(MoxiDeviceType.Lower, 0x22));

            // V2 (S100): a cleared bit is a failed sensor
            var ok = new byte[] { 0, 0x11, 0x11, 0x10, 0, 0x11, 0x11, 0x10 };
            Assert.Empty(MOXIVistaUtil.GetSensorPositionV2(3, 8, ok));
            var data = (byte[])ok.Clone();
            data[2] = 0x10; data[7] = 0;
            Assert.Equal(new[] { MoxiPosition.RightForearm, MoxiPosition.RightWrist }, MOXIVistaUtil.GetSensorPositionV2(3, 8, data));
            Assert.Empty(MOXIVistaUtil.GetSensorPositionV2(3, 4, data));
            Assert.Empty(MOXIVistaUtil.GetSensorPositionV2(2, 8, data));
        }
    }
}
