// Stand-in for the VSPE API, the Windows driver for virtual serial ports, which no registry serves.
// It keeps a table of devices only: it makes no COM port and opens no socket.
using System.Collections.Generic;

namespace VSPELib
{
    public class VSPEApiClass
    {
        // Device number -> (device name, COM number or TCP port)
        private readonly Dictionary<int, (string Name, int Key)> mDevices = new Dictionary<int, (string, int)>();
        private int mNextDevice = 0;

        // The init string starts with the COM number (Connector) or the TCP port (TcpServer).
        public int vspe_createDevice(string name, string initString)
        {
            if (!int.TryParse(initString.Split(';')[0], out int nKey))
                return -1;
            if (name != "Connector" && name != "TcpServer")
                return -1;
            if (name == "TcpServer" && (nKey < 1 || nKey > 65535))
                return -1;
            if (mDevices.ContainsValue((name, nKey)))
                return -1;

            mDevices.Add(mNextDevice, (name, nKey));
            return mNextDevice++;
        }

        public int vspe_destroyDevice(int n)
        {
            return mDevices.Remove(n) ? 0 : -1;
        }

        public int vspe_destroyAllDevices()
        {
            mDevices.Clear();
            return 0;
        }
    }
}
