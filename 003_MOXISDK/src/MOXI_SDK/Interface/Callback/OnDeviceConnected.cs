using MoxiSdk;
using System;
using MoxiSdk.Model;
using MoxiEnum;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to notify about the state of the MOXI
    /// </summary>
    /// <param name="code">The connection result code of the device</param>
    /// <param name="positions">A position array of the connected devices</param>
    public delegate void OnDeviceConnected(MoxiConnectionCode code, MoxiPosition[] positions);
}
