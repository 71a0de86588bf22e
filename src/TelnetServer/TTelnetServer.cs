/*
 * Runs a one-client telnet listener on a background thread and hands the data bytes it receives to
 * OnReceivedData subscribers. StartListening creates the listener and the thread. The thread
 * accepts a connection, stops listening while it serves that client on the same thread, then
 * listens again with a backlog of one. Telnet commands are stripped from incoming bytes, and one
 * subnegotiation option updates the public serial settings fields. Write sends to the last
 * accepted client, and StopListening sets the shared ServerCloseReq flag before joining and
 * aborting the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace TelnetServer {
    public delegate void ReceivedData(byte[] data);

    public class TTelnetServer {
        public int ServerPort = 23;
        /// <summary>
        /// These hold defaults until a client's subnegotiation overwrites them; this class does not
        /// apply them to any port.
        /// </summary>
        public int Baudrate = 19200;
        public int DataBit = 8;
        public int StopBit = 1;
        public int Parity = 0;
        public int Flow = 0;

        private ReceivedData rdata;
        protected bool ServerCloseReq = false;
		
        public event ReceivedData OnReceivedData {
            add {rdata += value; }
            remove {rdata -= value; }
        }
        private TcpListener TelnetListener;
        private Thread thServer;
        private Socket theClient;
        private List<Thread> thConnections = new List<Thread>();
	
        public void StartListening() {
            // The culture is set on the calling thread; ProcessRequest sets it again on the
            // listener thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false) ;
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            ServerCloseReq = false;
            TelnetListener = new TcpListener(IPAddress.Any, ServerPort);
            thServer = new Thread(new ThreadStart(this.StartListen));
            thServer.Name = "Telnet Listener";
            thServer.Start();
        }
        /// <summary>
        /// Gives the listener 2 s to see ServerCloseReq, then aborts it and any tracked connection
        /// threads, waiting another 2 s if any of them was still running.
        /// </summary>
        public void StopListening() {
            int tWait = 2000;
            bool bWait = false;
            LogWriteLine("Stopping server...");
            if (thServer == null) return;

            ServerCloseReq = true;
            thServer.Join(tWait);
            if (thServer.IsAlive) bWait = true;
            thServer.Abort();
            foreach(Thread t in thConnections) {
                if (t.IsAlive) bWait = true;
                t.Abort();
            }
            if (bWait) Thread.Sleep(tWait);
            thServer = null;
            thConnections.Clear();
        }
        /// <summary>
        /// Does nothing here; subclasses override it to receive log text.
        /// </summary>
        public virtual void LogWriteLine(string cMsg) {
        }

        public virtual void LogWriteLines(string cPrefix, string[] cMsg) {
            for (int i = 0; i < cMsg.Length; ++i) {
                LogWriteLine(cPrefix + cMsg[i]);
            }
        }
        /// <summary>
        /// CRLF is turned into LF first, so splitting on LF leaves no trailing carriage returns.
        /// </summary>
        public virtual void LogWriteLines(string cPrefix, string cMultilineMsg) {
            cMultilineMsg = cMultilineMsg.Replace("\r\n", "\n"); // remove \r
            string[] cMsg = cMultilineMsg.Split('\n');
            LogWriteLines (cPrefix, cMsg);
        }
        private void StartListen() {
            try {
                try {
                    TelnetListener.Start();
                    LogWriteLine("Telnet server is listening on " + TelnetListener.LocalEndpoint.ToString());
                } catch (SocketException se) {
                    LogWriteLine("Server can not be started: " + se.ToString());
                    ServerCloseReq = false;
                }
                while(ServerCloseReq == false) {
	                // Polls Pending every 100 ms so the close flag is checked, rather than
	                // blocking in AcceptSocket.
	                while (!ServerCloseReq && !TelnetListener.Pending()) {
		                Thread.Sleep(100);
                    }
                    if (ServerCloseReq) break;
                    Socket sk = TelnetListener.AcceptSocket();
                    if (sk.Connected) {
				    // Stopping the listener refuses other clients while this one is served;
				    // ProcessRequest returns only when the client disconnects or the server
				    // closes.
				    TelnetListener.Stop();
				    LogWriteLine("Client Connected. IP:" + sk.RemoteEndPoint);
				    theClient = sk;
				    ProcessRequest(sk);
				    TelnetListener.Start(1);
                    }
                }
            } catch (Exception ex) {
                LogWriteLine("Server exception: " + ex.Message);
            }
            TelnetListener.Stop();
            LogWriteLine ("Server closed on " + TelnetListener.LocalEndpoint.ToString());
        }


        private void ProcessRequest (object data) {
            Socket sk = (Socket)data;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            try {
                ProcessClientRequest (sk);
                LogWriteLine("Client terminated. IP:" + sk.RemoteEndPoint);
            } catch (Exception ex) {
                LogWriteLine ("Client response exception: " + ex.Message);
            }
            sk.Close ();
        }
		
        protected virtual void ProcessClientRequest (Socket sk) {
            // If a read holds only telnet commands, nothing is left after stripping and no event
            // fires.
            while(sk.Connected && !ServerCloseReq) {
                if (sk.Available > 0) {
                    byte[] b = new byte[sk.Available];
                    sk.Receive (b);
                    ProcessTelnetCommands(ref b);
                    if (b.Length > 0) {
                        ReceivedData(b);
                    }
                } else {
                    // With nothing available, a readable poll means the peer has closed the
                    // connection.
                    if (sk.Poll(1, SelectMode.SelectRead)) {
                        // Connection closed
                        return;
                    }
                    Thread.Sleep(10);
                }
            }
        }
        /// <summary>
        /// Drops the data when no client is connected and returns true either way.
        /// </summary>
        public bool Write (byte[] data, int iStart, int iLen) {
            if (theClient != null && theClient.Connected) {
                theClient.Send(data, iStart, iLen, SocketFlags.None);
            }
            return true;
        }
        public virtual void ReceivedData(byte[] data) {
            if (rdata != null) rdata(data);
        }

        /// <summary>
        /// Removes each telnet command by replacing the buffer with a shorter copy. After IAC, SB
        /// runs to SE, or to the last byte if SE is missing; IAC IAC keeps one data 0xff; a code of
        /// 251 or more takes three bytes, and anything else takes two. For example FF FB 01 41
        /// leaves 41. A lone 0xff as the final byte is kept, because the loop stops one byte short.
        /// </summary>
        private void ProcessTelnetCommands(ref byte[] xBuffer) {
            int j = 0;
            while (j < xBuffer.Length - 1) {
                if (xBuffer[j] == 0xff) {
                    int i = j;
                    if (xBuffer[j + 1] == 250) {
                        while (j < xBuffer.Length && xBuffer[j] != 0xf0) j++;
                        if (j >= xBuffer.Length) j = xBuffer.Length - 1;
                    } else if (xBuffer[j + 1] == 0xff) {
                        // Moving i past the first 0xff removes only the second, so 41 FF FF 42
                        // becomes 41 FF 42 and scanning resumes at 42.
                        i++;
                        j++;
                    } else if (xBuffer[j + 1] >= 251 && j + 2 < xBuffer.Length) {  // WILL, WONT, DO, DONT: IAC, command, option
                        j += 2;
                    } else {
                        j++;
                    }
                    // iLen spans i to j inclusive; the escaped 0xff case ends on 0xff and is
                    // therefore not passed on for processing.
                    int iLen = j - i + 1;
                    // Process telnet operation
                    if (xBuffer[j] != 0xff) {
                        LogWriteLine("Command received");
                        ProcessOneTelnetCommand(xBuffer, i, iLen);
                    }
                    // Remove telnet commands
                    byte[] xTmp = new byte[xBuffer.Length - iLen];
                    Array.Copy(xBuffer, 0, xTmp, 0, i);
                    Array.Copy(xBuffer, j + 1, xTmp, i, xBuffer.Length - j - 1);
                    xBuffer = xTmp;
                    // Resumes at i, which now holds the first byte after the removed command.
                    j = i;
                } else {
                    j++;
                }
            }
        }
        /// <summary>
        /// Acts only on subnegotiations of option 0x2c that are at least 7 bytes long; byte i+3
        /// picks the setting and byte i+4 holds its value.
        /// </summary>
        private void ProcessOneTelnetCommand(byte[] xBuffer, int iStart, int iLen) {
            int i = iStart;
            if (iLen >= 7 && xBuffer[i + 1] == 250 && xBuffer[i + 2] == 0x2c) {
                switch (xBuffer[i + 3]) {
                    case 1:
                        if (iLen < 8) break;
                        // Big-endian over four bytes, so 00 00 25 80 gives 9600; this needs iLen
                        // of at least 8.
                        Baudrate = (xBuffer[i + 4] << 24) + (xBuffer[i + 5] << 16) + (xBuffer[i + 6] << 8) + xBuffer[i + 7];
                        LogWriteLine("  Baudrate: " + Baudrate);
                        break;
                    case 2:
                        DataBit = xBuffer[i + 4];
                        LogWriteLine("  DataBit: " + DataBit);
                        break;
                    case 3:
                        // The received value is stored minus one, so 1 becomes 0.
                        Parity = xBuffer[i + 4] - 1;
                        LogWriteLine("  Parity: " + Parity);
                        break;
                    case 4:
                        StopBit = xBuffer[i + 4];
                        LogWriteLine("  StopBit: " + StopBit);
                        break;
                    case 5:
                        Flow = xBuffer[i + 4];
                        LogWriteLine("  Flow: " + Flow);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
