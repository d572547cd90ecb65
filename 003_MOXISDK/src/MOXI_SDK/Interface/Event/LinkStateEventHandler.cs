/*
 * Internal event signature for link state changes, taking a sender and event arguments.
 */
namespace MoxiSdkW
{
    internal delegate void LinkStateEventHandler(object sender, LinkStateEventArgs e);
}
