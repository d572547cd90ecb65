/*
 * Internal device error codes 0x00–0x05 and the event signature that reports an error type.
 */
namespace MoxiSdkW
{
    internal enum MoxiError : int
    {
        NoErrorAndCmdComplete = 0x00,
        CmdFail = 0x01,
        I2CError = 0x02,
        SensorDisconnect = 0x03,
        FlashWriteFail = 0x04,
        HubNoDefaultCalValue = 0x05
    }

    internal delegate void ErrorTypeEventHandler(object sender, ErrorTypeEventArgs e);
}
