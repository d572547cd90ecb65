/*
 * Internal event signature for MotiLink events, taking a sender and event arguments.
 */
namespace MoxiSdkW
{
    internal delegate void MotiLinkEventHandler(object sender, MotiLinkEventArgs e);
}
