using System;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive a sensor data message
    /// </summary>
    /// <param name="type">A device type that data received by (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="dataBuffer">A byte buffer. For reading sensor data, decoding as EUC-KR encoding</param>
    internal delegate void OnReceivedSensorData(MoxiDeviceType type, byte[] dataBuffer);
}
