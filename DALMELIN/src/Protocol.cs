/*
 * Chooses whether a port gets a TCP bridge (Tcp) or none.
 */
namespace DALMELIN
{
    public enum Protocol
    {
        None,
        Tcp
    }
}
