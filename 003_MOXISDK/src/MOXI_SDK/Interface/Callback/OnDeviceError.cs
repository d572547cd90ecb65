using System;
using MoxiSdk.Model;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive an abnormal status of an USB device
    /// </summary>
    /// <param name="type">A device type that error occurred by (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="errorType">A type of occurred error code</param>
    /// <param name="data">An original byte data value. For getting a error code, casting to int type</param>
    internal delegate void OnDeviceError(MoxiDeviceType type, MoxiErrorCode errorType, byte data);
}
