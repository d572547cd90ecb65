/*
 * Internal event signature for setting-type events, taking a sender and event arguments.
 */
namespace MoxiSdkW
{
    internal delegate void SettingTypeEventHandler(object sender, SettingTypeEventArgs e);
}
