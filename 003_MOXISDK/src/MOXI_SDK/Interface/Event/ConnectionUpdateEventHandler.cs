/*
 * Internal connection status codes (0 connected, 1 disconnected) and their event signature.
 */
namespace MoxiSdkW
{
    internal enum ConnectionStatus : int
    {
        Connected = 0,
        Disconnected = 1,
    }

    internal delegate void ConnectionUpdateEventHandler(object sender, ConnectionUpdateEventArgs e);
}
