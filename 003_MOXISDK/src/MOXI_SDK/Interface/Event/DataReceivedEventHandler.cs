/*
 * Internal event signature raised when device data is received.
 */
namespace MoxiSdkW
{
    internal delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
