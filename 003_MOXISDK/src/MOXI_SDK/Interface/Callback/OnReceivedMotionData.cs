using MoxiSdk.Model;
using System;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive a motion data message
    /// </summary>
    /// <param name="type">A device type that data received by (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="dataBuffer">A byte buffer for reading motion data</param>
    internal delegate void OnReceivedMotionData(MoxiDeviceType type, byte[] dataBuffer);
}
