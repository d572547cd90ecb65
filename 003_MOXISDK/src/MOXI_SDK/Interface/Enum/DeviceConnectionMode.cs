/*
 * Public choice of device link: USB or Wi-Fi.
 */
namespace MoxiEnum
{
    public enum DeviceConnectionMode
    {
        Usb,
        Wifi
    }
}
