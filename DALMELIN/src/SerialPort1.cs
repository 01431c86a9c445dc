using System;
using DALMELIN.Communication;

namespace DALMELIN
{
	/// <summary>
	/// A virtual serial port: its settings, the VSPE device numbers that ADDPORT stores, and the
	/// ethernet clients that join its remote device to its local TCP bridge.
	/// </summary>
	public class SerialPort1
	{
		public int PORTNUMBER { set; get; }
		public int PORTDEVICENUM { set; get; }
		public int PROTOCOLDEVICENUM { set; get; }
		public string REMOTEIP { set; get; }
		public int REMOTEPORT { set; get; }
		public int BAUDRATE { set; get; }
		public int DATABIT { set; get; }
		public int STOPBIT { set; get; }
		// A Const.eParity value as its number
		public int PARITYBIT { set; get; }
		public Protocol PROTOCOL { set; get; }

		private EtherNetClient mRemote = new EtherNetClient();
		private EtherNetClient mBridge = new EtherNetClient();

		public SerialPort1()
		{
			// Each side sends on what the other receives
			mRemote.RecvedBytes += (sender, pData) => mBridge.Send(pData);
			mBridge.RecvedBytes += (sender, pData) => mRemote.Send(pData);
			mRemote.Error += PrintError;
			mBridge.Error += PrintError;
		}

		private void PrintError(object sender, string message)
		{
			Console.WriteLine(String.Format("COM{0}: {1}", PORTNUMBER, message));
		}

		public void OpenEtherNetClient()
		{
			// A port without a protocol has no bridge
			if (PROTOCOL == Protocol.None)
			{
				return;
			}
			mBridge.Connect("127.0.0.1", BeanFactory.BridgePortStart + PORTNUMBER);
			mRemote.Connect(REMOTEIP, REMOTEPORT);
		}

		public void CloseEtherNetClient()
		{
			mRemote.Close();
			mBridge.Close();
		}
	}
}
