/*
 * Internal event signature for connection updates, taking a sender and event arguments.
 */
namespace MoxiSdkW
{
    internal delegate void MoxiConnectionUpdateEventHandler(object sender, MoxiConnectionUpdateEventArgs e);
}
