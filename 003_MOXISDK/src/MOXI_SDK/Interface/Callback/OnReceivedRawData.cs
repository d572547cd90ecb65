using MoxiSdk.Model;
using System;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive a raw data message
    /// </summary>
    /// <param name="type">A device type that data received by (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="dataBuffer">A byte buffer for reading raw data</param>
    internal delegate void OnReceivedRawData(MoxiDeviceType type, byte[] dataBuffer);
}
