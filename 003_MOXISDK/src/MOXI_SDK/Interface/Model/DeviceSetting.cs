namespace MoxiSdk.Model
{
    /// <summary>
    /// Status of devices reported when a device setting is changed
    /// </summary>
    public class DeviceSetting
    {
        public byte reverseFlag;
    }
}
