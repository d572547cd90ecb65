using MoxiSdk.Model;
using System;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive update on calibration status
    /// </summary>
    /// <param name="type">A type of device (MoxiType.Upper or MoxiType.Lower)</param>
    /// <param name="step">Progress steps</param>
    /// <param name="data">A progress guide message buffer by a specified language. For getting a message string, decoding as EUC-KR encoding</param>
    internal delegate void OnCalibrationStatusUpdate(MoxiDeviceType type, int step, byte[] data);
}
