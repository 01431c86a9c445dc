/*
 * Declares callback signatures for connect, disconnect, error and byte send or receive
 * notifications, each taking the raising object as sender.
 */
namespace DALMELIN.Communication
{
    //=========================================================================
    public delegate void Connected(object sender);
    public delegate void DisConnected(object sender);
    public delegate void Error(object sender, string message);

    /// <summary>
    /// Byte events carry the data as a raw array.
    /// </summary>
    public delegate void RecvedBytes(object sender, byte[] pData);
    public delegate void SendedBytes(object sender, byte[] pData);

}; // namespace DALMELIN.Communication
