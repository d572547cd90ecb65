using System;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive a engineer data message
    /// </summary>
    /// <param name="type">A device type that data received by (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="dataBuffer">A byte buffer. For reading engineer data, decoding as EUC-KR encoding</param>
    internal delegate void OnReceivedEnginnerData(MoxiDeviceType type, byte[] dataBuffer);
}
