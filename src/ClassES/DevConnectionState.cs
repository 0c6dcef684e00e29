/*
 * Connected after a successful Connect; NotConnected after Disconnect or failed Connect.
 */
namespace PriroVan
{
    public enum DevConnectionState
    {
        NotConnected,
        Connected
    }
}
