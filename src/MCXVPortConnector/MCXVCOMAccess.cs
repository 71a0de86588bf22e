/*
 * Bridges the MCXSimulator interface's virtual CAN bus and virtual COM ports to the MyK object, a
 * local serial port and a telnet client. Start launches one background loop; the thread field is
 * static, so a second Start on any instance returns while it runs. The loop configures MyK from
 * the serial port's settings, then moves bytes between the endpoints and sleeps 10 ms only on idle
 * cycles. MyK and telnet event handlers push incoming data into the simulator. CAN frames read
 * from the simulator feed a per-node liveness table that IsAlive reads, and Stop clears the loop
 * flag and waits for teardown.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using MyKLibrary;

namespace MCXVPortConnector {
	class MCXVCOMAccess {
		/// <summary>
		/// Shared by all instances; the loop calls InvokeReset when it starts and InvokeDone after
		/// teardown.
		/// </summary>
		private static MCXSimulator.MCXSimulatorInterface dll = new MCXSimulator.MCXSimulatorInterface(0, null, true);
		private static TelnetServer.TTelnetServer TelnetServer = new TelnetServer.TTelnetServer();	// Static because TC receives the received connections badly when server is restarted
		/// <summary>
		/// Cleared by the loop when no MyK ID is given or found; it gates every CAN write to and
		/// from MyK.
		/// </summary>
		public bool VCanConnected = true;
		/// <summary>
		/// Virtual COM port number bridged to MyK's RS485 line and the telnet client; 0 turns that
		/// path off.
		/// </summary>
		public byte comMyKtoVcom = 1;
        public int TelnetServerPort = 23;
        public MyKClass_base MyK = new MyKClass_ftdi();
        public string MyK_ID = null;
        public int MyK_CANSpeed = -1;	// Set a positive value to change MyK CAN speed
		/// <summary>
		/// Virtual COM port number bridged to the local serial port; 0 turns that path off, and a
		/// value equal to comMyKtoVcom makes the loop skip its second read.
		/// </summary>
		public byte com485toVcom = 0;

		/// <summary>
		/// CAN counters count frames, not bytes, while COM counters count bytes; they are plain
		/// ints updated from the loop and the event handlers without locking.
		/// </summary>
		public int CANBytesTx, CANBytesRx, COM1BytesTx, COM1BytesRx;
		
		public delegate void CANLogger(uint cobid, bool ext, byte sz, byte[] data, byte Error);
		public event CANLogger cbCANLogger;
		public delegate void COMLogger(int sz, byte[] data, byte Error);
		public event COMLogger cbCOMLogger;

		/// <summary>
		/// Blocks until the loop thread ends, since Stop polls it every 100 ms.
		/// </summary>
		~MCXVCOMAccess() {
			Stop();
		}
		/// <summary>
		/// The port must already be configured, because the loop reads its baud rate, parity and
		/// stop bits to set up MyK.
		/// </summary>
		public void Start(SerialPort com, string cMyK_ID) {	// Do nothing if already started
			if (t != null) return;
			ResetCounters();
			MyK_ID = cMyK_ID;
			comX = com;
            ThreadOn = true;
            t = new Thread(new ThreadStart(this.ThreadProc));
            t.Name = "MCXVCOMAccess_ThreadProc";
            t.Start();
        }
        /// <summary>
        /// Returns only after the loop has finished its teardown, so MyK and the serial port are
        /// closed by then.
        /// </summary>
        public void Stop() {
            if (t == null) return;
            ThreadOn = false;
            while (t.IsAlive) Thread.Sleep(100);
            t = null;
		}
		public bool IsActive() {
			return ThreadOn;
		}
		public void ResetCounters() {
			CANBytesTx = CANBytesRx = COM1BytesTx = COM1BytesRx = 0;
		}
		/// <summary>
		/// Returns a bit set: 1 if MyK reports the node alive and 2 if a frame was seen in the last
		/// finished window, so both give 3. iNodeID must be 0 to 127, the size of isAliveDevice.
		/// </summary>
		public int IsAlive(int iNodeID) {
            int val = 0;
            if (MyK.IsAlive(iNodeID)) val = 1;
            lock (isAliveDevice) {
                if (isAliveDevice[iNodeID]) val += 2;
            }
            return val;
        }
		/// <summary>
		/// Static like t, so the loop uses the port passed to the most recent Start.
		/// </summary>
		private static SerialPort comX = null;
		private static Thread t = null;
        private bool ThreadOn = false;
        /// <summary>
        /// isAliveDevice holds the last completed window and is read under lock, while
        /// isAliveDevice_tmp collects nodes seen in the current window.
        /// </summary>
        private bool[] isAliveDevice = new bool[128];
        private bool[] isAliveDevice_tmp = new bool[128];
        private DateTime StartTimeAlive;
        private void ThreadProc() {
            byte[] b = new byte[byte.MaxValue];	// RS485Write takes a byte count: read at most 255 bytes a cycle
            dll.InvokeReset ();
            
            // With no ID given, the first node MyK enumerates is used; if there is none, CAN
            // bridging is turned off below.
            if (MyK_ID == null) {
                string[] node_list, serial_list;
                MyK.Initialize(out node_list, out serial_list);
                if (node_list.Length > 0) MyK_ID = node_list[0];
            }
            if (MyK_ID == null) VCanConnected = false;
			if (VCanConnected || comMyKtoVcom != 0) {
				MyK.OpenConnection (MyK_ID);
				MyK.newReceivedCANframe += new MyKLibrary.DllEventHandlerCANframeReceived (HandleCANframeReceived);
				MyK.newReceivedCOMframe += new MyKLibrary.DllEventHandlerCOMframeReceived (HandleCOMframeReceived);
				// A positive speed replaces only the baud code and keeps the silent mode read
				// back; unlisted speeds fall back to code 6, the same as 50000.
				if (VCanConnected && MyK_CANSpeed > 0) {
					byte old_silentMode = 0, old_baudrateCode = 0;
					MyK.GetCANSettings (ref old_silentMode, ref old_baudrateCode);
					switch (MyK_CANSpeed) {
						case 1000000: old_baudrateCode = 0; break;
						case 800000: old_baudrateCode = 1; break;
						case 500000: old_baudrateCode = 2; break;
						case 250000: old_baudrateCode = 3; break;
						case 125000: old_baudrateCode = 4; break;
						case 50000: old_baudrateCode = 6; break;
						case 20000: old_baudrateCode = 7; break;
						default: old_baudrateCode = 6; break;
					}
					MyK.SetCANSettings (old_silentMode, old_baudrateCode);
				}
				// Two stop bits map to 3 whatever the parity; Mark and Space parity leave 0, the
				// same as None.
				int parity_int = 0;
				if (comX.StopBits == StopBits.Two) parity_int = 3;
				else if (comX.Parity == Parity.None) parity_int = 0;
				else if (comX.Parity == Parity.Even) parity_int = 1;
				else if (comX.Parity == Parity.Odd) parity_int = 2;
				MyK.SetCOMSettings (comX.BaudRate, parity_int);
                // Versions from 412 use StartAcq; older ones pick mode 2 with CAN bridging and 3
                // without.
                if (MyK.MyKVersion >= 412) {
                    MyK.StartAcq();
                } else if (VCanConnected) {
					MyK.StartAcqMode (2);
				} else {
					MyK.StartAcqMode (3);
                }
			}
            // A failed open is ignored; the loop checks IsOpen, so the serial path then stays
            // idle.
            if (com485toVcom != 0) {
                try {
                    comX.Open();
                }
                catch (System.Exception) {
                }
            }
			TelnetServer.OnReceivedData += new TelnetServer.ReceivedData(TelnetServer_OnReceivedData);
			TelnetServer.ServerPort = TelnetServerPort;
            TelnetServer.StartListening();

			// Both tables start empty, so IsAlive reports no heartbeat until the first window
			// closes.
			for (int i = 0; i < isAliveDevice.Length; ++i) {
                isAliveDevice[i] = false;
                isAliveDevice_tmp[i] = false;
            }
			StartTimeAlive = DateTime.Now;

            while (ThreadOn) {
                // Any cycle that moves data clears this, so under load the loop runs again at
                // once.
                bool needSleep = true;
                if (com485toVcom != 0 && comX.IsOpen) {
                    try {
                        int countBytes = comX.BytesToRead;
                        if (countBytes > 0) {
                            // Caps the read at the 255-byte buffer; any rest is read next cycle.
                            if (countBytes > b.Length) countBytes = b.Length;
                            countBytes = comX.Read(b, 0, countBytes);
							COM1BytesRx += countBytes;
							MCXSimulator.MCXSimulatorInterface.WriteToVCom (com485toVcom, countBytes, b);
							if (comMyKtoVcom != 0) MyK.RS485Write((byte)countBytes, b);
                            if (cbCOMLogger != null) cbCOMLogger(countBytes, b, 0);
                            needSleep = false;
                        }
                    }
                    catch (System.Exception) {
                    }
                }
                try {
                    int hostComPort = 58;
                    if (comMyKtoVcom != 0) {
                        int countBytes = MCXSimulator.MCXSimulatorInterface.ReadFromVCom(comMyKtoVcom, hostComPort, b);
						if (countBytes > 0) {
                            MyK.RS485Write((byte)countBytes, b);
                            // Waits about the line time of the bytes just written, at ten bits per
                            // byte: 20 bytes at 9600 baud give 1 + 200000 / 9600 = 21 ms.
                            System.Threading.Thread.Sleep(1 + countBytes * 10 * 1000 / comX.BaudRate);
                            TelnetServer.Write(b, 0, countBytes);
                            COM1BytesTx += countBytes;
                            if (cbCOMLogger != null) cbCOMLogger(countBytes, b, 0);
                            needSleep = false;
                        }
                    }
                    // When both settings name the same virtual port, the block above has already
                    // read it this cycle.
                    if (com485toVcom != 0 && com485toVcom != comMyKtoVcom) {
                        int countBytes = MCXSimulator.MCXSimulatorInterface.ReadFromVCom(com485toVcom, hostComPort, b);
						if (countBytes > 0) {
                            while (comX.BytesToWrite > 0) System.Threading.Thread.Sleep(1);
                            comX.Write(b, 0, countBytes);
                            COM1BytesTx += countBytes;
                            if (cbCOMLogger != null) cbCOMLogger(countBytes, b, 0);
                            needSleep = false;
                        }
                    }
                }
                catch (System.Exception) {
                }

                // While this flag is set, virtual CAN is not read and the liveness window does not
                // rotate, so IsAlive's second bit stays as it was.
                if (!frmMain.DebugMyKCommunication) {
                    try {
                        UInt32 cobid;
                        byte ext, sz;
                        int countBytes = MCXSimulator.MCXSimulatorInterface.ReadFromVCAN(out cobid, out ext, out sz, b);
                        if (countBytes > 0) {
                            // Copies exactly sz bytes because b is overwritten by the next read,
                            // while CanWrite and the logger receive this array.
                            byte[] data = new byte[sz];
                            for (int i = 0; i < sz; ++i) data[i] = b[i];
                            if (VCanConnected) MyK.CanWrite(cobid, data, ext != 0);
                            if (cbCANLogger != null) cbCANLogger(cobid, ext != 0, sz, data, 0);
                            CANBytesTx++;
                            needSleep = false;
                            ProcessHB(cobid, data);
                        }

						// Every HearbeatTimeout ms the collected nodes become the published set
						// and collection restarts, so a node counts as alive if it was seen during
						// the previous window.
						DateTime now = DateTime.Now;
                        double ts = now.Subtract(StartTimeAlive).TotalMilliseconds;
                        if (ts >= MyK.HearbeatTimeout) {
							lock (isAliveDevice) {
								for (int i = 0; i < isAliveDevice.Length; ++i) {
									isAliveDevice[i] = isAliveDevice_tmp[i];
									isAliveDevice_tmp[i] = false;
								}
							}
							StartTimeAlive = now;
                            needSleep = false;
                        }
                    }
                    catch (System.Exception) {
                    }
                }
                if (needSleep) System.Threading.Thread.Sleep(10);
            }
            // Acquisition stops before the handlers are removed and the connection closed, and the
            // simulator is released last.
            MyK.StopAcq();
            MyK.newReceivedCANframe -= new MyKLibrary.DllEventHandlerCANframeReceived(HandleCANframeReceived);
            MyK.newReceivedCOMframe -= new MyKLibrary.DllEventHandlerCOMframeReceived(HandleCOMframeReceived);
            MyK.CloseConnection();
			TelnetServer.StopListening ();
			TelnetServer.OnReceivedData -= new TelnetServer.ReceivedData(TelnetServer_OnReceivedData);
            comX.Close();
			dll.InvokeDone ();
		}
		/// <summary>
		/// Bytes from the telnet client go to the MyK virtual COM port and are counted as received.
		/// </summary>
		private void TelnetServer_OnReceivedData (byte[] data) {
			MCXSimulator.MCXSimulatorInterface.WriteToVCom(comMyKtoVcom, data.Length, data);
            if (cbCOMLogger != null) cbCOMLogger(data.Length, data, 0);
			COM1BytesRx += data.Length;
        }
        private void ProcessHB(UInt32 cobid, byte[] data) {
            // For example 0x705 masks to 0x700, giving node 5.
            if ((cobid & 0xFFFFFF80) == 0x00000700) {        // HB transmit: 0x700+Node ID
                int nodeid = ((int)cobid & 0x7F);
                isAliveDevice_tmp[nodeid] = true;
                return;
            }
            // With SmartAlive, frames in the listed other ranges also mark the node held in the
            // low 7 bits.
            if (MyK.SmartAlive) {    // SDO, TPDO or RPDO transmit
                if ((cobid & 0xFFFF8000) == 0x00008000 || (cobid & 0xFFFF4000) == 0x00004000 || (cobid & 0xFFFFFF80) == 0x00010000) {
				    isAliveDevice_tmp[(cobid & 0x7F)] = true;
                }
            }
            return;
        }

        /// <summary>
        /// Frames from MyK are dropped while CAN bridging is off; in debug mode they are still
        /// logged and counted but not passed to virtual CAN.
        /// </summary>
        private void HandleCANframeReceived(uint cobid, bool ext, byte sz, byte[] data, byte Error) {
            if (VCanConnected) {
				if (!frmMain.DebugMyKCommunication) MCXSimulator.MCXSimulatorInterface.WriteToVCAN(cobid, (byte)(ext ? 1 : 0), sz, data);
                if (cbCANLogger != null) cbCANLogger(cobid, ext, sz, data, Error);
                CANBytesRx++;
            }
        }
		
        private void HandleCOMframeReceived (byte[] data, byte Error) {
            if (comMyKtoVcom != 0) {
    			MCXSimulator.MCXSimulatorInterface.WriteToVCom(comMyKtoVcom, data.Length, data);
                if (cbCOMLogger != null) cbCOMLogger(data.Length, data, Error);
				COM1BytesRx += data.Length;
			}
        }

		/// <summary>
		/// Injects a frame into both virtual CAN and MyK and counts it as one frame sent and one
		/// received; the data length must fit in a byte.
		/// </summary>
		public void SendCANFrame (UInt32 cobid, bool ext, byte[] data) {
			MCXSimulator.MCXSimulatorInterface.WriteToVCAN (cobid, (byte)(ext ? 1 : 0), (byte)data.Length, data);
			if (VCanConnected) MyK.CanWrite (cobid, data, ext);
			if (cbCANLogger != null) cbCANLogger (cobid, ext, (byte)data.Length, data, 0);
			CANBytesTx++;
			CANBytesRx++;
		}

		public void SendCOMFrame (byte[] data) {
			MCXSimulator.MCXSimulatorInterface.WriteToVCom (comMyKtoVcom, data.Length, data);
			// Splits the data into chunks of at most 255 bytes, so 600 bytes give 255, 255 and 90;
			// each call gets the tail from offset i and a count that limits it.
			if (comMyKtoVcom != 0) for (int i = 0; i < data.Length; i += byte.MaxValue) MyK.RS485Write ((byte)Math.Min (data.Length - i, byte.MaxValue), data.Skip (i).ToArray ());
			TelnetServer.Write (data, 0, data.Length);
			if (cbCOMLogger != null) cbCOMLogger (data.Length, data, 0);
			COM1BytesTx += data.Length;
			COM1BytesRx += data.Length;
		}
	}
}
