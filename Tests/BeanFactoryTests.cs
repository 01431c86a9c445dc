/*
 * Tests how BeanFactory adds, replaces and deletes virtual ports against a live VSPE instance, and
 * how a port's EtherNetClient relays bytes between its bridge and its remote device. Device state
 * is checked through VSPE's own return codes: creating a device that already exists returns -1,
 * and destroying one that is already gone returns -1 where an existing one returns 0. Loopback
 * listeners on ephemeral ports stand in for the bridge server and the remote device. Accept bounds
 * each wait at five seconds, so a missing connection fails the test instead of hanging it.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DALMELIN;
using DALMELIN.Communication;
using VSPELib;
using Xunit;

namespace Tests
{
    // BeanFactory's table is static: each test sets a new VSPE and clears the ports.
    public class BeanFactoryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own VSPE object, and
        /// the constructor resets the static table before each one.
        /// </summary>
        private readonly VSPEApiClass mVspe = new VSPEApiClass();

        public BeanFactoryTests()
        {
            BeanFactory.vspe = mVspe;
            BeanFactory.VirtualPorts = new Hashtable();
            // A bridge port is BridgePortStart plus the port number: with 44444, port 3 gets
            // 44447.
            BeanFactory.BridgePortStart = 44444;
        }

        private static SerialPort1 NewPort(int nNumber, Protocol pProtocol)
        {
            return new SerialPort1 { PORTNUMBER = nNumber, PROTOCOL = pProtocol, REMOTEIP = "127.0.0.1", BAUDRATE = 9600, DATABIT = 8, STOPBIT = 1, PARITYBIT = (int)Const.eParity.NONE };
        }

        private static TcpListener Listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int PortOf(TcpListener pListener)
        {
            return ((IPEndPoint)pListener.LocalEndpoint).Port;
        }

        private static TcpClient Accept(TcpListener pListener)
        {
            Task<TcpClient> accept = pListener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "no connection");
            // With ReceiveTimeout set, Read throws after five seconds instead of blocking forever
            // when nothing arrives.
            accept.Result.ReceiveTimeout = 5000;
            return accept.Result;
        }

        private static string Read(TcpClient pClient)
        {
            byte[] buffer = new byte[256];
            // One Read returns whatever has arrived so far, up to 256 bytes; a read of 0 bytes
            // means the peer closed, and it gives the empty string.
            return Encoding.ASCII.GetString(buffer, 0, pClient.GetStream().Read(buffer, 0, buffer.Length));
        }

        private static void Write(TcpClient pClient, string pText)
        {
            pClient.GetStream().Write(Encoding.ASCII.GetBytes(pText));
        }

        // A Tcp port whose bridge is the returned listener (VSPE's TcpServer), joined to a remote device listener.
        private static SerialPort1 AddBridgedPort(out TcpListener pBridge, out TcpListener pRemote)
        {
            SerialPort1 oPort = NewPort(7, Protocol.Tcp);
            pBridge = Listen();
            pRemote = Listen();
            // Shifts the base so port 7's bridge lands on the ephemeral listener: a listener on
            // 50007 gives base 50000, and 50000 + 7 is 50007.
            BeanFactory.BridgePortStart = PortOf(pBridge) - oPort.PORTNUMBER;
            oPort.REMOTEPORT = PortOf(pRemote);
            Assert.True(BeanFactory.ADDPORT(oPort));
            return oPort;
        }

        [Fact]
        public void ADDPORT_TcpPortGetsConnectorAndTcpServer()
        {
            SerialPort1 oPort = NewPort(3, Protocol.Tcp);

            Assert.True(BeanFactory.ADDPORT(oPort));

            Assert.Same(oPort, BeanFactory.VirtualPorts[3]);
            Assert.NotEqual(oPort.PORTDEVICENUM, oPort.PROTOCOLDEVICENUM);
            // VSPE now holds COM 3 and the bridge port 44447
            Assert.Equal(-1, mVspe.vspe_createDevice("Connector", "3;0"));
            Assert.Equal(-1, mVspe.vspe_createDevice("TcpServer", "44447;3"));
        }

        [Fact]
        public void ADDPORT_NonePortGetsConnectorOnly()
        {
            SerialPort1 oPort = NewPort(4, Protocol.None);

            Assert.True(BeanFactory.ADDPORT(oPort));

            Assert.Equal(oPort.PORTDEVICENUM, oPort.PROTOCOLDEVICENUM);
            // Port 4's bridge port, 44448, can still be created, which shows no TcpServer was made
            // for a None port.
            Assert.NotEqual(-1, mVspe.vspe_createDevice("TcpServer", "44448;4"));
        }

        [Fact]
        public void ADDPORT_BridgePastLastTcpPortFailsAndLeavesPortUntracked()
        {
            // With base 44444 this is port 21092, whose bridge would be 65536, one past the
            // highest TCP port.
            SerialPort1 oPort = NewPort(65536 - BeanFactory.BridgePortStart, Protocol.Tcp);

            Assert.False(BeanFactory.ADDPORT(oPort));

            Assert.False(BeanFactory.VirtualPorts.ContainsKey(oPort.PORTNUMBER));
            // The Connector made before the failed TcpServer is destroyed again
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oPort.PORTDEVICENUM));
        }

        [Fact]
        public void ADDPORT_SameNumberReplacesStoredPortsDevices()
        {
            SerialPort1 port5 = NewPort(5, Protocol.Tcp);
            SerialPort1 oldPort6 = NewPort(6, Protocol.Tcp);
            BeanFactory.ADDPORT(port5);
            BeanFactory.ADDPORT(oldPort6);
            SerialPort1 newPort6 = NewPort(6, Protocol.Tcp);
            newPort6.BAUDRATE = 115200;

            Assert.True(BeanFactory.ADDPORT(newPort6));

            Assert.Same(newPort6, BeanFactory.VirtualPorts[6]);
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oldPort6.PORTDEVICENUM));
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oldPort6.PROTOCOLDEVICENUM));
            // Here 0 shows that port 5's devices still existed, so replacing port 6 removed only
            // port 6's devices.
            Assert.Equal(0, mVspe.vspe_destroyDevice(port5.PORTDEVICENUM));
            Assert.Equal(0, mVspe.vspe_destroyDevice(port5.PROTOCOLDEVICENUM));
        }

        [Fact]
        public void DELETEPORT_DestroysDevicesAndForgetsPort()
        {
            SerialPort1 oPort = NewPort(3, Protocol.Tcp);
            BeanFactory.ADDPORT(oPort);

            Assert.True(BeanFactory.DELETEPORT(3));

            Assert.False(BeanFactory.VirtualPorts.ContainsKey(3));
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oPort.PORTDEVICENUM));
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oPort.PROTOCOLDEVICENUM));
            Assert.False(BeanFactory.DELETEPORT(3));
        }

        [Fact]
        public void ALLDELETEPORT_DestroysEveryPort()
        {
            SerialPort1 oPort = NewPort(3, Protocol.Tcp);
            BeanFactory.ADDPORT(oPort);
            BeanFactory.ADDPORT(NewPort(4, Protocol.None));

            Assert.True(BeanFactory.ALLDELETEPORT());

            Assert.Empty(BeanFactory.VirtualPorts);
            Assert.Equal(-1, mVspe.vspe_destroyDevice(oPort.PORTDEVICENUM));
        }

        [Fact]
        public void OpenEtherNetClient_PassesBytesBothWaysUntilClosed()
        {
            SerialPort1 oPort = AddBridgedPort(out TcpListener bridge, out TcpListener remote);

            oPort.OpenEtherNetClient();
            using (TcpClient bridgeSide = Accept(bridge))
            using (TcpClient remoteSide = Accept(remote))
            {
                Write(remoteSide, "from device");
                Assert.Equal("from device", Read(bridgeSide));
                Write(bridgeSide, "to device");
                Assert.Equal("to device", Read(remoteSide));

                oPort.CloseEtherNetClient();

                // An empty read on both sides means CloseEtherNetClient closed both sockets.
                Assert.Equal("", Read(bridgeSide));
                Assert.Equal("", Read(remoteSide));
            }
        }

        [Fact]
        public void RECONNECTION_ReopensBothConnections()
        {
            SerialPort1 oPort = AddBridgedPort(out TcpListener bridge, out TcpListener remote);
            oPort.OpenEtherNetClient();
            TcpClient oldBridgeSide = Accept(bridge);
            // Only the old bridge side is kept, so the test can watch it close.
            Accept(remote).Dispose();

            BeanFactory.RECONNECTION(BeanFactory.VirtualPorts);

            // The old bridge connection must close first; then both listeners must receive a new
            // connection.
            Assert.Equal("", Read(oldBridgeSide));
            Accept(bridge).Dispose();
            Accept(remote).Dispose();
            oPort.CloseEtherNetClient();
        }

        [Fact]
        public void EtherNetClient_RefusedConnectionRaisesErrorWithoutThrowing()
        {
            TcpListener closed = Listen();
            int nPort = PortOf(closed);
            // Stopping the listener leaves a port that nothing listens on, so Connect is refused.
            closed.Stop();
            string message = null;
            EtherNetClient client = new EtherNetClient();
            client.Error += (sender, pMessage) => message = pMessage;

            client.Connect("127.0.0.1", nPort);

            // Reaching this line shows that Connect caught the failure; Error was raised on this
            // thread before Connect returned.
            Assert.NotNull(message);
        }
    }
}
