// Stand-in for the driver of the MyK USB adapter (CAN and RS-485), a device that is not available here.
// MyKClass_ftdi keeps the settings it is given and records what is written to the bus; the Deliver*
// members play the bus, raising the driver's events as a frame or bytes from the bus would.
using System;
using System.Collections.Generic;

namespace MyKLibrary {
	public delegate void DllEventHandlerCANframeReceived(uint cobid, bool ext, byte sz, byte[] data, byte Error);
	public delegate void DllEventHandlerCOMframeReceived(byte[] data, byte Error);

	public abstract class MyKClass_base {
		public abstract event DllEventHandlerCANframeReceived newReceivedCANframe;
		public abstract event DllEventHandlerCOMframeReceived newReceivedCOMframe;
		public abstract int MyKVersion { get; set; }
		public abstract int HearbeatTimeout { get; set; }
		public abstract bool SmartAlive { get; set; }
		public abstract void Initialize(out string[] serials, out string[] names);
		public abstract void OpenConnection(string id);
		public abstract void CloseConnection();
		public abstract void GetCANSettings(ref byte silentMode, ref byte baudrateCode);
		public abstract void SetCANSettings(byte silentMode, byte baudrateCode);
		public abstract void SetCOMSettings(int baudrate, int parity);
		public abstract void StartAcq();
		public abstract void StartAcqMode(int mode);
		public abstract void StopAcq();
		public abstract void CanWrite(uint cobid, byte[] data, bool ext);
		public abstract void RS485Write(byte count, byte[] data);
		public abstract bool IsAlive(int nodeId);
	}

	public class MyKClass_ftdi : MyKClass_base {
		// The adapters plugged in: serial and name.
		public static List<string[]> Adapters = new List<string[]> { new string[] { "MYK0001", "MyK stand-in" } };

		public override event DllEventHandlerCANframeReceived newReceivedCANframe;
		public override event DllEventHandlerCOMframeReceived newReceivedCOMframe;
		public override int MyKVersion { get; set; } = 412;
		public override int HearbeatTimeout { get; set; } = 1000;
		public override bool SmartAlive { get; set; } = false;

		public string OpenedId = null;
		public byte SilentMode = 0, BaudrateCode = 2;
		public int ComBaudrate, ComParity;
		public int AcqMode = -1;	// -1 stopped, 0 started by StartAcq, else the mode given to StartAcqMode
		public List<Tuple<uint, byte[], bool>> CanWritten = new List<Tuple<uint, byte[], bool>>();
		public List<byte> RS485Written = new List<byte>();
		private DateTime[] lastHeartbeat = new DateTime[128];

		public override void Initialize(out string[] serials, out string[] names) {
			serials = Adapters.ConvertAll(a => a[0]).ToArray();
			names = Adapters.ConvertAll(a => a[1]).ToArray();
		}
		public override void OpenConnection(string id) {
			OpenedId = id;
		}
		public override void CloseConnection() {
			OpenedId = null;
		}
		public override void GetCANSettings(ref byte silentMode, ref byte baudrateCode) {
			silentMode = SilentMode;
			baudrateCode = BaudrateCode;
		}
		public override void SetCANSettings(byte silentMode, byte baudrateCode) {
			SilentMode = silentMode;
			BaudrateCode = baudrateCode;
		}
		public override void SetCOMSettings(int baudrate, int parity) {
			ComBaudrate = baudrate;
			ComParity = parity;
		}
		public override void StartAcq() {
			AcqMode = 0;
		}
		public override void StartAcqMode(int mode) {
			AcqMode = mode;
		}
		public override void StopAcq() {
			AcqMode = -1;
		}
		public override void CanWrite(uint cobid, byte[] data, bool ext) {
			lock (CanWritten) CanWritten.Add(Tuple.Create(cobid, (byte[])data.Clone(), ext));
		}
		public override void RS485Write(byte count, byte[] data) {
			lock (RS485Written) {
				for (int i = 0; i < count; ++i) RS485Written.Add(data[i]);
			}
		}
		public override bool IsAlive(int nodeId) {
			return (DateTime.Now - lastHeartbeat[nodeId]).TotalMilliseconds < HearbeatTimeout;
		}

		// The bus: a frame or bytes that reach the adapter.
		public void DeliverCANframe(uint cobid, bool ext, byte[] data) {
			if ((cobid & 0xFFFFFF80) == 0x700) lastHeartbeat[cobid & 0x7F] = DateTime.Now;
			if (newReceivedCANframe != null) newReceivedCANframe(cobid, ext, (byte)data.Length, data, 0);
		}
		public void DeliverCOMframe(byte[] data) {
			if (newReceivedCOMframe != null) newReceivedCOMframe(data, 0);
		}
	}
}
