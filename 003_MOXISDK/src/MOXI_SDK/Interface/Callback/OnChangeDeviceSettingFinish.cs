using MoxiSdk;
using System;
using MoxiSdk.Model;

namespace MoxiCallback
{
    /// <summary>
    /// Delegate to receive completion of setting device
    /// </summary>
    /// <param name="setting">Status of devices</param>
    public delegate void OnChangeDeviceSettingFinish(DeviceSetting setting);
}
