using System;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to notify that an USB device has disconnected
    /// </summary>
    public delegate void OnDeviceDisconnected();
}
