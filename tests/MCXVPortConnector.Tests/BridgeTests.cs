/*
 * These xUnit tests drive the shared Program.mcx through a recording adapter object and the
 * simulator's static in-memory queues, some of them through the real frmMain and CanConfig
 * windows. The constructor resets every piece of static state the tests touch: the adapter list,
 * the mcx settings, the frmMain settings and a free telnet port. Dispose stops the bridge. Because
 * mcx and the queues are static, tests must run one at a time. WaitFor pumps the message loop
 * while polling, so timer ticks and work from the bridge's thread can complete before an
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MCXSimulator;
using MyKLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCXVPortConnector.Tests
{
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so every test starts with an adapter whose
        /// recorded writes are empty.
        /// </summary>
        private MyKClass_ftdi MyK = new MyKClass_ftdi();

        public BridgeTests()
        {
            // Two adapters, so the dialog list has entries to choose between; with an automatic id
            // the tests expect A1, the first.
            MyKClass_ftdi.Adapters = new List<string[]> { new string[] { "A1", "first" }, new string[] { "B2", "second" } };
            Program.mcx.MyK = MyK;
            Program.mcx.MyK_ID = null;
            // -1 leaves the adapter's current baud code untouched, as StartSetsTheAdapterUp
            // checks.
            Program.mcx.MyK_CANSpeed = -1;
            Program.mcx.VCanConnected = true;
            // A fresh unused port per test keeps one test's telnet listener from clashing with the
            // next.
            Program.mcx.TelnetServerPort = FreePort();
            frmMain.DebugMyKCommunication = false;
            frmMain.CanLogEnabled = false;
            // 0 gives log lines no time prefix, so they can be compared exactly.
            frmMain.TimeFormat = 0;
        }

        public void Dispose()
        {
            // Runs even when a test fails midway, so the next test finds the bridge stopped.
            Program.mcx.Stop();
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS choose a free port; stopping the listener releases it for the
            // bridge.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // After 5 seconds, the next check fails with "timed out".
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // The test thread is the UI thread, so without DoEvents the 100 ms refresh timer
                // would never tick.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too; throws if no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        private void StartAndWait(string id)
        {
            Program.mcx.Start(new SerialPort(), id);
            // Start setup is treated as finished once the adapter's AcqMode leaves -1.
            WaitFor(() => MyK.AcqMode != -1);
        }

        private frmMain StartWindow()
        {
            frmMain form = new frmMain();
            form.Show();
            Find<Button>(form, "btnStart").PerformClick();
            WaitFor(() => MyK.AcqMode != -1);
            return form;
        }

        internal static TcpClient ConnectTelnet(int port)
        {
            TcpClient client = new TcpClient();
            // Retries until the bridge's listener accepts, since it may open after Start returns.
            WaitFor(() => { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });
            return client;
        }

        [Fact]
        public void CanConfigListsAdaptersAndStoresTheChoice()
        {
            Program.mcx.MyK_ID = "B2";
            using (CanConfig dlg = new CanConfig())
            {
                dlg.Show();
                ComboBox myk = Find<ComboBox>(dlg, "txtMyK");
                // Index 0 is "(Auto)", then one "serial - name" entry per adapter.
                Assert.Equal(new object[] { "(Auto)", "A1 - first", "B2 - second" }, myk.Items.Cast<object>().ToArray());
                // MyK_ID "B2" preselects its entry, at index 2.
                Assert.Equal(2, myk.SelectedIndex);
                WaitFor(() => Find<RadioButton>(dlg, "radTimeSSmmm").Text.EndsWith(" s"));
                myk.SelectedIndex = 1;
                Find<RadioButton>(dlg, "radTimeNone").Checked = true;
                Find<TextBox>(dlg, "txtCanLogFileName").Text = "other.log";
                Find<CheckBox>(dlg, "chkEnableFileLog").Checked = true;
                Find<CheckBox>(dlg, "chkDecodeFrames").Checked = false;
                Find<CheckBox>(dlg, "chkHideHB").Checked = false;
                Find<Button>(dlg, "btnOK").PerformClick();
            }
            // Index 1 stores "A1", and radTimeNone stores 0.
            Assert.Equal("A1", Program.mcx.MyK_ID);
            Assert.Equal(0, frmMain.TimeFormat);
            Assert.Equal("other.log", frmMain.CanLogFile);
            Assert.True(frmMain.CanLogEnabled);
            Assert.False(frmMain.CanLogDecodeFrames);
            Assert.False(frmMain.CanHideHB);

            using (CanConfig dlg = new CanConfig())
            {
                dlg.Show();
                Find<ComboBox>(dlg, "txtMyK").SelectedIndex = 0;
                Find<RadioButton>(dlg, "radTimeHHMM").Checked = true;
                // Cancel discards the new choices, so the values below are unchanged.
                Find<Button>(dlg, "btnCancel").PerformClick();
            }
            Assert.Equal("A1", Program.mcx.MyK_ID);
            Assert.Equal(0, frmMain.TimeFormat);

            using (CanConfig dlg = new CanConfig())
            {
                dlg.Show();
                // A reopened dialog shows the stored TimeFormat 0 as radTimeNone.
                Assert.True(Find<RadioButton>(dlg, "radTimeNone").Checked);
                Find<ComboBox>(dlg, "txtMyK").SelectedIndex = 0;
                Find<RadioButton>(dlg, "radTimeHHMM").Checked = true;
                Find<CheckBox>(dlg, "chkHideHB").Checked = true;
                Find<Button>(dlg, "btnOK").PerformClick();
            }
            // "(Auto)" is stored as null, and radTimeHHMM as 3.
            Assert.Null(Program.mcx.MyK_ID);
            Assert.Equal(3, frmMain.TimeFormat);
            Assert.True(frmMain.CanHideHB);
        }

        [Fact]
        public void CanBridgeCarriesFramesBothWaysUntilTheWindowCloses()
        {
            List<uint> logged = new List<uint>();
            // Added next to the form's own logger; both get every frame.
            MCXVCOMAccess.CANLogger logger = (cobid, ext, sz, data, error) => { lock (logged) logged.Add(cobid); };
            Program.mcx.cbCANLogger += logger;
            try
            {
                using (frmMain form = StartWindow())
                {
                    Assert.Equal("Stop", Find<Button>(form, "btnStart").Text);

                    // The controller's standard frame (ext 0) must reach the adapter's CanWrite
                    // with ext false.
                    MCXSimulatorInterface.ControllerWriteCAN(0x181, 0, new byte[] { 1, 2 });
                    WaitFor(() => MyK.CanWritten.Count == 1);
                    Assert.Equal(Tuple.Create(0x181u, false), Tuple.Create(MyK.CanWritten[0].Item1, MyK.CanWritten[0].Item3));
                    Assert.Equal(new byte[] { 1, 2 }, MyK.CanWritten[0].Item2);

                    // Read straight after delivery, with no wait, so the forwarding happens inside
                    // the adapter's event call; ext true arrives as 1.
                    MyK.DeliverCANframe(0x12345, true, new byte[] { 3 });
                    Tuple<uint, byte, byte[]> frame = MCXSimulatorInterface.ControllerReadCAN();
                    Assert.Equal(Tuple.Create(0x12345u, (byte)1), Tuple.Create(frame.Item1, frame.Item2));
                    Assert.Equal(new byte[] { 3 }, frame.Item3);

                    // The logger sees both directions in the order they happened.
                    Assert.Equal(new uint[] { 0x181, 0x12345 }, logged);
                    // The CAN counters move by one per frame: the 2-byte and 1-byte frames bring
                    // Tx and Rx to 1 each.
                    Assert.Equal(1, Program.mcx.CANBytesTx);
                    Assert.Equal(1, Program.mcx.CANBytesRx);
                    // Closing runs FormClosing, which stops the bridge.
                    form.Close();
                    Assert.False(Program.mcx.IsActive());
                }
            }
            finally
            {
                Program.mcx.cbCANLogger -= logger;
            }
        }

        [Fact]
        public void StartSetsTheAdapterUp()
        {
            // 250000 must map to baud code 3, and COM is set to 9600; with adapter version 412,
            // acquisition starts through StartAcq (mode 0).
            Program.mcx.MyK_CANSpeed = 250000;
            StartAndWait(null);
            Assert.Equal("A1", MyK.OpenedId);
            Assert.Equal(3, MyK.BaudrateCode);
            Assert.Equal(9600, MyK.ComBaudrate);
            Assert.Equal(0, MyK.AcqMode);
            Program.mcx.Stop();
            Assert.Equal(-1, MyK.AcqMode);
            Assert.Null(MyK.OpenedId);

            // 33000 maps to code 6, and version 411 gives acquisition mode 2.
            Program.mcx.MyK_CANSpeed = 33000;
            MyK.MyKVersion = 411;
            StartAndWait("B2");
            Assert.Equal("B2", MyK.OpenedId);
            Assert.Equal(6, MyK.BaudrateCode);
            Assert.Equal(2, MyK.AcqMode);
            Program.mcx.Stop();

            // With no adapter listed, Start still starts acquisition, in mode 3, and speed -1
            // keeps the code at 2.
            MyKClass_ftdi.Adapters.Clear();
            Program.mcx.MyK_CANSpeed = -1;
            MyK.BaudrateCode = 2;
            StartAndWait(null);
            Assert.Equal(2, MyK.BaudrateCode);
            Assert.Equal(3, MyK.AcqMode);
        }

        [Fact]
        public void ComBridgeJoinsVirtualComAdapterAndTelnetClient()
        {
            StartAndWait(null);
            using (TcpClient client = ConnectTelnet(Program.mcx.TelnetServerPort))
            {
                // Telnet bytes must come out of virtual COM port 1 to the controller; they may
                // arrive in pieces, so the loop collects them.
                client.GetStream().Write(new byte[] { 0x61, 0x62 }, 0, 2);
                List<byte> com = new List<byte>();
                WaitFor(() => { com.AddRange(MCXSimulatorInterface.ControllerReadCom(1)); return com.Count == 2; });
                Assert.Equal(new byte[] { 0x61, 0x62 }, com);

                // The controller's COM output goes both to the telnet client and to the adapter's
                // RS-485 side.
                MCXSimulatorInterface.ControllerWriteCom(1, new byte[] { 0x78, 0x79, 0x7A });
                byte[] received = new byte[3];
                // Read may return fewer bytes than asked, so the loop gathers all three, with each
                // read bounded by this timeout.
                client.ReceiveTimeout = 5000;
                int count = 0;
                while (count < 3) count += client.GetStream().Read(received, count, 3 - count);
                Assert.Equal(new byte[] { 0x78, 0x79, 0x7A }, received);
                Assert.Equal(new byte[] { 0x78, 0x79, 0x7A }, MyK.RS485Written);

                // The adapter's COM bytes reach port 1 at once, checked without waiting.
                MyK.DeliverCOMframe(new byte[] { 0x31 });
                Assert.Equal(new byte[] { 0x31 }, MCXSimulatorInterface.ControllerReadCom(1));
                Assert.Equal(3, Program.mcx.COM1BytesTx);
                Assert.Equal(3, Program.mcx.COM1BytesRx);

                // RS485Write takes its count as a byte, at most 255, so 300 bytes must reach it
                // over more than one call; they must still arrive whole and in order after the
                // earlier 3.
                byte[] longFrame = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                MCXSimulatorInterface.ControllerWriteCom(1, longFrame);
                WaitFor(() => { lock (MyK.RS485Written) return MyK.RS485Written.Count >= 303; });
                Assert.Equal(longFrame, MyK.RS485Written.Skip(3));
            }
        }

        [Fact]
        public void AliveTakesHeartbeatsFromTheVirtualCanAndTheAdapter()
        {
            // A short timeout lets the adapter's heartbeat record lapse quickly.
            MyK.HearbeatTimeout = 300;
            StartAndWait(null);
            // 0x8006 & 0x7F = 6, but with SmartAlive off this extended frame leaves node 6 at 0;
            // the 0x705 heartbeat on the virtual CAN gives node 5 the value 2.
            MCXSimulatorInterface.ControllerWriteCAN(0x8006, 1, new byte[0]);
            MCXSimulatorInterface.ControllerWriteCAN(0x705, 0, new byte[] { 5 });
            WaitFor(() => Program.mcx.IsAlive(5) == 2);
            Assert.Equal(0, Program.mcx.IsAlive(6));
            // Once the adapter also sees node 5's heartbeat, the value rises to 3, read without
            // waiting.
            MyK.DeliverCANframe(0x705, false, new byte[] { 5 });
            Assert.Equal(3, Program.mcx.IsAlive(5));

            // With SmartAlive on, the same extended frame makes node 6 alive (2).
            MyK.SmartAlive = true;
            MCXSimulatorInterface.ControllerWriteCAN(0x8006, 1, new byte[0]);
            WaitFor(() => Program.mcx.IsAlive(6) == 2);
        }

        [Fact]
        public void MainWindowLogsFramesAsCanConfigShapesThem()
        {
            // A temporary file, so file logging can be checked and deleted afterwards.
            string file = Path.GetTempFileName();
            frmMain.CanHideHB = true;
            frmMain.CanLogDecodeFrames = true;
            frmMain.CanLogEnabled = true;
            frmMain.CanLogFile = file;
            using (frmMain form = StartWindow())
            {
                ListBox log = Find<ListBox>(form, "lstLog");
                // The heartbeat is hidden, so only the TPDO1 frame makes a line, with no time
                // prefix and the decoded suffix.
                MyK.DeliverCANframe(0x705, false, new byte[] { 5 });
                MyK.DeliverCANframe(0x185, false, new byte[] { 1, 0xAB });
                WaitFor(() => log.Items.Count == 1);
                Assert.Equal("185 2 01 AB  TPDO1 node 5", log.Items[0]);

                // Changed while running; the next frame already uses the new settings.
                frmMain.TimeFormat = 3;
                frmMain.CanHideHB = false;
                frmMain.CanLogDecodeFrames = false;
                MyK.DeliverCANframe(0x705, false, new byte[] { 5 });
                WaitFor(() => log.Items.Count == 2);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} 705 1 05$", (string)log.Items[1]);
                form.Close();
                // The file holds exactly the lines the list box shows, and the hidden heartbeat is
                // in neither.
                Assert.Equal(log.Items.Cast<string>(), File.ReadAllLines(file));
            }
            File.Delete(file);
        }

        [Fact]
        public void SendRowSendsCanAndComFrames()
        {
            frmMain.CanLogDecodeFrames = false;
            using (frmMain form = StartWindow())
            {
                TextBox text = Find<TextBox>(form, "txtSend");
                text.Text = "185 01 02";
                Find<Button>(form, "btnSendCAN").PerformClick();
                Assert.Equal(0x185u, MyK.CanWritten.Single().Item1);
                Assert.Equal(new byte[] { 1, 2 }, MyK.CanWritten.Single().Item2);
                // A sent frame goes to both the adapter and the virtual CAN, checked without
                // waiting.
                Assert.Equal(new byte[] { 1, 2 }, MCXSimulatorInterface.ControllerReadCAN().Item3);

                text.Text = "hello";
                Find<Button>(form, "btnSendCOM").PerformClick();
                Assert.Equal(new byte[] { 0x68, 0x65, 0x6C, 0x6C, 0x6F }, MCXSimulatorInterface.ControllerReadCom(1));
                Assert.Equal(new byte[] { 0x68, 0x65, 0x6C, 0x6C, 0x6F }, MyK.RS485Written);

                // G is not a hex digit, so nothing more may be written.
                text.Text = "18G";
                Find<Button>(form, "btnSendCAN").PerformClick();
                Assert.Single(MyK.CanWritten);
                Label status = Find<Label>(form, "lblStatus");
                // The error reaches the label only on a timer tick, hence the wait.
                WaitFor(() => status.Text.Contains("Not a hex frame"));
                // One CAN frame each way and five COM bytes each way.
                Assert.StartsWith("CAN Tx: 1  Rx: 1   COM Tx: 5  Rx: 5", status.Text);
                // The sent CAN frame is logged once even though it went two ways; COM lines read
                // "COM " plus hex.
                Assert.Equal(new object[] { "185 2 01 02", "COM 68 65 6C 6C 6F" }, Find<ListBox>(form, "lstLog").Items.Cast<object>());
                form.Close();
            }
        }

        [Fact]
        public void DebugModeLeavesTheVirtualCanAlone()
        {
            frmMain.CanLogDecodeFrames = false;
            using (frmMain form = StartWindow())
            {
                // In debug mode, adapter frames are logged but not passed to the virtual CAN, and
                // controller frames are not written to the adapter.
                Find<CheckBox>(form, "chkDebugMyK").Checked = true;
                MyK.DeliverCANframe(0x181, false, new byte[] { 7 });
                Assert.Null(MCXSimulatorInterface.ControllerReadCAN());
                MCXSimulatorInterface.ControllerWriteCAN(0x201, 0, new byte[] { 8 });
                ListBox log = Find<ListBox>(form, "lstLog");
                WaitFor(() => log.Items.Count == 1);
                Assert.Equal("181 1 07", log.Items[0]);
                // Gives the bridge time to forward the frame if it were going to.
                Thread.Sleep(100);
                Assert.Empty(MyK.CanWritten);
                uint cobid;
                byte ext, sz;
                // The controller's frame is still waiting in the virtual CAN queue.
                Assert.Equal(1, MCXSimulatorInterface.ReadFromVCAN(out cobid, out ext, out sz, new byte[8]));
                Assert.Equal(0x201u, cobid);
                form.Close();
            }
        }
    }
}
