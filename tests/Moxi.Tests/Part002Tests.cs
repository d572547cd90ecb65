/*
 * Checks that the error bits a garment reports become the list of failed sensor positions, both
 * through GetSensorPosition, keyed by garment type, and through GetSensorPositionV2, which reads a
 * byte array.
 */
using MoxiEnum;
using UnityEngine;
using Xunit;

namespace Moxi.Tests
{
    public class Part002Tests : SceneTest
    {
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
            // A copy, so ok stays the baseline in which no sensor fails.
            var data = (byte[])ok.Clone();
            data[2] = 0x10; data[7] = 0;
            Assert.Equal(new[] { MoxiPosition.RightForearm, MoxiPosition.RightWrist }, MOXIVistaUtil.GetSensorPositionV2(3, 8, data));
            // The same data that named two failures gives none when either leading argument
            // changes.
            Assert.Empty(MOXIVistaUtil.GetSensorPositionV2(3, 4, data));
            Assert.Empty(MOXIVistaUtil.GetSensorPositionV2(2, 8, data));
        }
    }
}
