using System;
using VSPELib;

namespace DALMELIN
{
	/// <summary>
	/// Summary description for BeanFactory.
	/// </summary>
	public class BeanFactory
	{
        public static VSPEApiClass vspe = null;
        public static System.Collections.Hashtable VirtualPorts = null;

		public BeanFactory()
		{
		}

		public static bool ADDPORT(SerialPort1 oPort)
		{
			// Create a hash table object to retain information of create port

			if (VirtualPorts == null)
			{
				VirtualPorts = new System.Collections.Hashtable();
			}

			try 
			{
				// If the hash table key already exists, the case delete port and 
				// post create new port
				SerialPort1 beanPort = (SerialPort1)VirtualPorts[oPort.PORTNUMBER];
				if (beanPort != null)
				{
					// The key is removed before CreatePort, so a failed re-create leaves the port
					// untracked and returns false.
					VirtualPorts.Remove(oPort.PORTNUMBER);
					try 
					{
						// The stored port's devices are destroyed; a failure here is logged and
						// creation still goes ahead.
						vspe.vspe_destroyDevice(beanPort.PORTDEVICENUM);
						if (beanPort.PROTOCOL != Protocol.None)
						{
							vspe.vspe_destroyDevice(beanPort.PROTOCOLDEVICENUM);
						}
					} 
					catch (Exception e) 
					{
						// Print error
						Console.WriteLine(e.ToString());
					}
				}

				// Generate vitual port by api
				if (!CreatePort(oPort))
				{
					return false;
				}

				// Insert hash table
				VirtualPorts.Add(oPort.PORTNUMBER, oPort);
			} 
			catch (Exception) 
			{
				// Return false the case that the hash table key already exist
				return false;
			}

			return true;
		}

		private static bool CreatePort(SerialPort1 oPort)
		{
			int iRet = -1;
			string strSetting = string.Empty;

            try
            {
                iRet = vspe.vspe_createDevice("Connector", oPort.PORTNUMBER + ";0");

                if (iRet != -1)
                {
                    // If the TCP server below fails, the connector is destroyed again and the
                    // method returns false.
                    oPort.PORTDEVICENUM = iRet;

                    if (oPort.PROTOCOL == Protocol.Tcp)
                    {
                        strSetting = string.Format("{0},0,{1},{2},{3},{4}",
                            oPort.BAUDRATE,
                            oPort.DATABIT,
                            oPort.STOPBIT,
                            oPort.PARITYBIT,
                            -1);
                        // The TCP server's listening port is BridgePortStart plus the port number,
                        // so port 3 listens on 44447; two ports never share a listener as long as
                        // their numbers differ.
                        iRet = vspe.vspe_createDevice("TcpServer", BridgePortStart + oPort.PORTNUMBER + ";" + oPort.PORTNUMBER + ";" + strSetting + ";1;127.0.0.1;0;");
                    }

                    if (iRet != -1)
                    {
                        oPort.PROTOCOLDEVICENUM = iRet;
                        return true;
                    }
                    vspe.vspe_destroyDevice(oPort.PORTDEVICENUM);
                }
            }
            catch (Exception e) 
			{
				Console.WriteLine(e.ToString());
			}

			return false;
		}

		public static bool DELETEPORT(int nKey)
		{
			int iRet = -1;
			try 
			{
				// Get port object from hash table to uses destroy port
				// And Remove port from hash table 
				SerialPort1 oPort = (SerialPort1)VirtualPorts[nKey];
				iRet = vspe.vspe_destroyDevice(oPort.PORTDEVICENUM);
				// For a port that has no TCP server, the result reflects only the connector.
				if (oPort.PROTOCOL != Protocol.None)
                {
                    iRet = vspe.vspe_destroyDevice(oPort.PROTOCOLDEVICENUM);
                }
				oPort = null;
				VirtualPorts.Remove(nKey);
			} 
			catch (Exception) 
			{
				// problem
			}

			// Return a boolean value represent to successful destroy port
			if (iRet > -1)
			{
				return true;
			}
			return false;
		}

		public static bool ALLDELETEPORT()
		{
			int iRet = -1;
			try 
			{
				// All destroy port and removal of hash table
				VirtualPorts.Clear();
				iRet = vspe.vspe_destroyAllDevices();	// all destroy port of api
			} 
			catch (Exception) 
			{
				// problem
			}

			// Return a boolean value represent to successful destroy port
			if (iRet > -1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Base of the local TCP bridge ports; ports with large numbers can exceed 65535.
		/// </summary>
		public static int BridgePortStart = 44444;
		
		public static void RECONNECTION(System.Collections.Hashtable htPort)
		{
			// Each client is closed before reopening so that no old connection stays open.
			foreach (SerialPort1 oPort in htPort.Values)
			{
				oPort.CloseEtherNetClient();
				oPort.OpenEtherNetClient();
			}
		}
	}
}
