/*
 * Sets up a day logger, registers COM 3 as a Tcp port, and opens its EtherNetClient, which
 * connects to both listeners. One message is then sent each way, and what arrives is logged. The
 * bridge listener must already be on BridgePortStart + 3 before the client is opened, because that
 * is the port the client connects to for the bridge. Ports are deleted and the logger is closed
 * whether or not ADDPORT succeeded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DALMELIN;
using VSPELib;
using WELVOBEX;

namespace Example
{
    /// <summary>
    /// Logs through WELVOBEX what one DALMELIN port passes between its remote device and its bridge.
    /// Two loopback listeners play the host's part: VSPE's TcpServer on the bridge, and the device.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Loggers.AddLogger("logs", "Example", 30, Loggers.eLogMode.DAY);
            Loggers.Logger logger = Loggers.GetLogger("Example");

            BeanFactory.vspe = new VSPEApiClass();
            TcpListener device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            SerialPort1 oPort = new SerialPort1 { PORTNUMBER = 3, PROTOCOL = Protocol.Tcp, REMOTEIP = "127.0.0.1", REMOTEPORT = ((IPEndPoint)device.LocalEndpoint).Port, BAUDRATE = 9600, DATABIT = 8, STOPBIT = 1, PARITYBIT = (int)Const.eParity.NONE };
            TcpListener bridge = new TcpListener(IPAddress.Loopback, BeanFactory.BridgePortStart + oPort.PORTNUMBER);
            bridge.Start();

            if (BeanFactory.ADDPORT(oPort))
            {
                oPort.OpenEtherNetClient();
                // Each accept blocks until OpenEtherNetClient has connected to that listener.
                using (TcpClient bridgeSide = bridge.AcceptTcpClient())
                using (TcpClient deviceSide = device.AcceptTcpClient())
                {
                    Pass(deviceSide, bridgeSide, "hello from the device", logger);
                    Pass(bridgeSide, deviceSide, "hello to the device", logger);
                }
                oPort.CloseEtherNetClient();
            }
            BeanFactory.ALLDELETEPORT();
            logger.Close();
        }

        private static void Pass(TcpClient pFrom, TcpClient pTo, string pText, Loggers.Logger pLogger)
        {
            pFrom.GetStream().Write(Encoding.ASCII.GetBytes(pText));
            byte[] buffer = new byte[256];
            // A single Read takes whatever has arrived, up to 256 bytes, and only those nRead
            // bytes are logged.
            int nRead = pTo.GetStream().Read(buffer, 0, buffer.Length);
            pLogger.INFO("COM3 passed: " + Encoding.ASCII.GetString(buffer, 0, nRead));
        }
    }
}
