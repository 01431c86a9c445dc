/*
 * Connects a TcpClient and reads it on a background thread, raising RecvedBytes with a fresh copy
 * of each chunk. Send writes on the calling thread and raises SendedBytes. Both threads share
 * mClient. Close clears mClient before closing the socket, so the reader, which compares its own
 * client to mClient, stays silent when the close was not the peer's.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace DALMELIN.Communication
{
    /// <summary>
    /// TCP client that reads in the background and raises an event of each delegate. Failures raise
    /// Error and are never thrown to the caller.
    /// </summary>
    public class EtherNetClient
    {
        public event Connected Connected;
        public event DisConnected DisConnected;
        public event Error Error;
        public event RecvedBytes RecvedBytes;
        public event SendedBytes SendedBytes;

        private TcpClient mClient;

        public void Connect(string pHost, int pPort)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(pHost, pPort);
                mClient = client;
                Connected?.Invoke(this);
                // The thread gets the local client rather than mClient, so the reader can tell a
                // later Close or Connect apart from the peer closing.
                new Thread(() => Read(client)) { IsBackground = true }.Start();
            }
            catch (Exception eEx)
            {
                client.Close();
                Error?.Invoke(this, eEx.Message);
            }
        }

        private void Read(TcpClient pClient)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = pClient.GetStream();
                int nRead;
                while ((nRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the nRead bytes are copied, so handlers get an array of exactly this
                    // chunk's length while the 4096-byte buffer is reused by the next Read.
                    byte[] data = new byte[nRead];
                    Array.Copy(buffer, data, nRead);
                    RecvedBytes?.Invoke(this, data);
                }
                // The peer closed
                if (pClient == mClient)
                    DisConnected?.Invoke(this);
            }
            catch (Exception eEx)
            {
                // A read ended by Close is no error
                if (pClient == mClient)
                    Error?.Invoke(this, eEx.Message);
            }
        }

        public void Send(byte[] pData)
        {
            try
            {
                // Before Connect or after Close, mClient is null; the resulting exception is
                // caught and reported through Error like any failed write.
                mClient.GetStream().Write(pData, 0, pData.Length);
                SendedBytes?.Invoke(this, pData);
            }
            catch (Exception eEx)
            {
                Error?.Invoke(this, eEx.Message);
            }
        }

        public void Close()
        {
            TcpClient client = mClient;
            mClient = null;
            if (client != null)
            {
                client.Close();
                DisConnected?.Invoke(this);
            }
        }
    }
}
