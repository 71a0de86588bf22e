/*
 * Main window of the bridge: its Start button starts and stops the shared Program.mcx, and the two
 * loggers it hooks into mcx turn each CAN or COM frame into a text line. They queue that line on
 * the calling thread, and a 100 ms timer moves the queued lines into the list box and, if enabled,
 * into the log file. The timer also refreshes the counters and live nodes in the status label. The
 * static settings are read afresh for every frame, so a change made while running applies from the
 * next frame. Closing the window stops mcx and unhooks both loggers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    public class frmMain : Form
    {
        /// <summary>
        /// Time stamp style per log line: 1 gives seconds since StartTime, 2 gives whole
        /// milliseconds since StartTime, 3 gives the wall clock, and any other value gives no
        /// prefix.
        /// </summary>
        public static int TimeFormat = 3;
        public static string CanLogFile = "canlog.log";
        public static bool CanLogEnabled = false;
        public static bool CanLogDecodeFrames = true;
        public static bool CanHideHB = true;
        public static bool DebugMyKCommunication = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnCanConfig;
        private System.Windows.Forms.CheckBox chkDebugMyK;
        private System.Windows.Forms.ListBox lstLog;
        private System.Windows.Forms.TextBox txtSend;
        private System.Windows.Forms.Button btnSendCAN;
        private System.Windows.Forms.Button btnSendCOM;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Timer tmrRefresh;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnCanConfig = new System.Windows.Forms.Button();
            this.chkDebugMyK = new System.Windows.Forms.CheckBox();
            this.lstLog = new System.Windows.Forms.ListBox();
            this.txtSend = new System.Windows.Forms.TextBox();
            this.btnSendCAN = new System.Windows.Forms.Button();
            this.btnSendCOM = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(12, 12);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(96, 32);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnCanConfig
            // 
            this.btnCanConfig.Location = new System.Drawing.Point(120, 12);
            this.btnCanConfig.Name = "btnCanConfig";
            this.btnCanConfig.Size = new System.Drawing.Size(96, 32);
            this.btnCanConfig.TabIndex = 1;
            this.btnCanConfig.Text = "CAN config...";
            this.btnCanConfig.UseVisualStyleBackColor = true;
            this.btnCanConfig.Click += new System.EventHandler(this.btnCanConfig_Click);
            // 
            // chkDebugMyK
            // 
            this.chkDebugMyK.AutoSize = true;
            this.chkDebugMyK.Location = new System.Drawing.Point(232, 20);
            this.chkDebugMyK.Name = "chkDebugMyK";
            this.chkDebugMyK.Size = new System.Drawing.Size(160, 17);
            this.chkDebugMyK.TabIndex = 2;
            this.chkDebugMyK.Text = "Debug MyK communication";
            this.chkDebugMyK.UseVisualStyleBackColor = true;
            this.chkDebugMyK.CheckedChanged += new System.EventHandler(this.chkDebugMyK_CheckedChanged);
            // 
            // lstLog
            // 
            this.lstLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstLog.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8.25F);
            this.lstLog.IntegralHeight = false;
            this.lstLog.Location = new System.Drawing.Point(12, 52);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(536, 260);
            this.lstLog.TabIndex = 3;
            // 
            // txtSend
            // 
            this.txtSend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSend.Location = new System.Drawing.Point(12, 324);
            this.txtSend.Name = "txtSend";
            this.txtSend.Size = new System.Drawing.Size(320, 20);
            this.txtSend.TabIndex = 4;
            // 
            // btnSendCAN
            // 
            this.btnSendCAN.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendCAN.Location = new System.Drawing.Point(340, 322);
            this.btnSendCAN.Name = "btnSendCAN";
            this.btnSendCAN.Size = new System.Drawing.Size(96, 24);
            this.btnSendCAN.TabIndex = 5;
            this.btnSendCAN.Text = "Send CAN";
            this.btnSendCAN.UseVisualStyleBackColor = true;
            this.btnSendCAN.Click += new System.EventHandler(this.btnSendCAN_Click);
            // 
            // btnSendCOM
            // 
            this.btnSendCOM.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendCOM.Location = new System.Drawing.Point(452, 322);
            this.btnSendCOM.Name = "btnSendCOM";
            this.btnSendCOM.Size = new System.Drawing.Size(96, 24);
            this.btnSendCOM.TabIndex = 6;
            this.btnSendCOM.Text = "Send COM";
            this.btnSendCOM.UseVisualStyleBackColor = true;
            this.btnSendCOM.Click += new System.EventHandler(this.btnSendCOM_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.Location = new System.Drawing.Point(12, 356);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(536, 36);
            this.lblStatus.TabIndex = 7;
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Enabled = true;
            this.tmrRefresh.Interval = 100;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 400);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnSendCOM);
            this.Controls.Add(this.btnSendCAN);
            this.Controls.Add(this.txtSend);
            this.Controls.Add(this.lstLog);
            this.Controls.Add(this.chkDebugMyK);
            this.Controls.Add(this.btnCanConfig);
            this.Controls.Add(this.btnStart);
            this.Name = "frmMain";
            this.Text = "MCXVPortConnector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public frmMain()
        {
            InitializeComponent();
            // The handlers go onto the static mcx, which outlives this form, so FormClosing must
            // remove them or a closed window would still receive frames.
            Program.mcx.cbCANLogger += new MCXVCOMAccess.CANLogger(CANLogger);
            Program.mcx.cbCOMLogger += new MCXVCOMAccess.COMLogger(COMLogger);
        }

        // The loggers are called on the bridge's thread: they queue the lines and tmrRefresh shows them.
        private Queue<string> LogLines = new Queue<string>();
        /// <summary>
        /// Reset on each Start click, so formats 1 and 2 count from when the bridge started.
        /// </summary>
        private DateTime StartTime = DateTime.Now;
        /// <summary>
        /// Second line of the status label; the send buttons set it, and it shows up on the next
        /// timer tick.
        /// </summary>
        private string SendStatus = "";
        // CANopen function of a standard id by its bits 7-10; SYNC shares EMCY's with node 0.
        private static string[] CANopenNames = { "NMT", "EMCY", "TIME", "TPDO1", "RPDO1", "TPDO2", "RPDO2", "TPDO3",
            "RPDO3", "TPDO4", "RPDO4", "SDO tx", "SDO rx", "", "HB", "" };

        private string LogTime()
        {
            TimeSpan diff = DateTime.Now - StartTime;
            switch (TimeFormat)
            {
                // Invariant culture keeps '.' as the decimal point; 1.5 s gives "1.500 s " and
                // 0.25 s gives "0.250 s ".
                case 1: return diff.TotalSeconds.ToString("###0.000 s ", System.Globalization.CultureInfo.InvariantCulture);
                // The cast truncates: 1234.9 ms gives "1234 ms ".
                case 2: return ((int)diff.TotalMilliseconds).ToString() + " ms ";
                case 3: return DateTime.Now.ToString("HH:mm:ss.fff ");
                default: return "";
            }
        }

        private void CANLogger(uint cobid, bool ext, byte sz, byte[] data, byte Error)
        {
            // The mask clears the low 7 bits (the node), so only 0x700–0x77F survive as 0x700;
            // 0x705 & 0xFFFFFF80 = 0x700, so the frame is dropped.
            if (CanHideHB && (cobid & 0xFFFFFF80) == 0x00000700) return;
            // X3 pads to at least three digits (0x81 gives "081", 0x12345 gives "12345"), and only
            // the first sz bytes print: {1,0xAB} gives "01 AB".
            string line = LogTime() + cobid.ToString("X3") + " " + sz + " " + BitConverter.ToString(data, 0, sz).Replace('-', ' ');
            if (Error != 0) line += " Error " + Error;
            // Only standard ids are decoded, so cobid >> 7 is 0–15 and stays inside the 16 names.
            if (CanLogDecodeFrames && !ext && cobid <= 0x7FF)
            {
                // 0x185 >> 7 = 3 gives TPDO1, and 0x185 & 0x7F = 5 appends " node 5"; 0x80 would
                // index EMCY, so it is named here instead, and node 0 adds no suffix.
                string name = cobid == 0x80 ? "SYNC" : CANopenNames[cobid >> 7];
                if (name != "") line += "  " + name + ((cobid & 0x7F) != 0 ? " node " + (cobid & 0x7F) : "");
            }
            // The lock is needed because the timer drains this queue on the UI thread while frames
            // arrive on another thread.
            lock (LogLines) LogLines.Enqueue(line);
        }

        private void COMLogger(int sz, byte[] data, byte Error)
        {
            // COM lines carry no decoding and leave Error out.
            string line = LogTime() + "COM " + BitConverter.ToString(data, 0, sz).Replace('-', ' ');
            lock (LogLines) LogLines.Enqueue(line);
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            string[] lines;
            // Taking a snapshot and clearing it under one lock means a line that arrives meanwhile
            // waits for the next tick and is neither lost nor shown twice.
            lock (LogLines)
            {
                lines = LogLines.ToArray();
                LogLines.Clear();
            }
            if (lines.Length > 0)
            {
                lstLog.Items.AddRange(lines);
                // The file gets the same lines, in the same order, as the list box.
                if (CanLogEnabled) System.IO.File.AppendAllLines(CanLogFile, lines);
            }

            string status = "CAN Tx: " + Program.mcx.CANBytesTx + "  Rx: " + Program.mcx.CANBytesRx
                + "   COM Tx: " + Program.mcx.COM1BytesTx + "  Rx: " + Program.mcx.COM1BytesRx + "   Alive:";
            // Polls every node id from 1 to 127 on each tick; only nonzero results are listed, as
            // node=value.
            for (int node = 1; node <= 127; node++)
            {
                int alive = Program.mcx.IsAlive(node);
                if (alive != 0) status += " " + node + "=" + alive;
            }
            lblStatus.Text = status + "\n" + SendStatus;
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            // The button text below follows IsActive() after the call, not the branch taken.
            if (Program.mcx.IsActive())
            {
                Program.mcx.Stop();
            }
            else
            {
                StartTime = DateTime.Now;
                // A null MyK_ID leaves the choice of adapter to mcx; the tests expect the first
                // listed adapter.
                Program.mcx.Start(new SerialPort(), Program.mcx.MyK_ID);
            }
            btnStart.Text = Program.mcx.IsActive() ? "Stop" : "Start";
        }

        private void btnCanConfig_Click(object sender, EventArgs e)
        {
            // Modal dialog; on OK it writes the static settings that the loggers read.
            new CanConfig().ShowDialog();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Removing with a new delegate works because delegates compare equal by target and
            // method.
            Program.mcx.Stop();
            Program.mcx.cbCANLogger -= new MCXVCOMAccess.CANLogger(CANLogger);
            Program.mcx.cbCOMLogger -= new MCXVCOMAccess.COMLogger(COMLogger);
        }

        private void chkDebugMyK_CheckedChanged(object sender, EventArgs e)
        {
            // Static, so the flag holds for every frmMain until it is changed.
            DebugMyKCommunication = chkDebugMyK.Checked;
        }

        // Hex numbers parted by spaces: the COB-ID, then the data bytes.
        private void btnSendCAN_Click(object sender, EventArgs e)
        {
            // "185 01 02" gives cobid 0x185 and data {1,2}. Empty text returns without touching
            // SendStatus.
            string[] words = txtSend.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            uint cobid;
            // With only an id, the frame has zero data bytes.
            byte[] data = new byte[words.Length - 1];
            try
            {
                cobid = Convert.ToUInt32(words[0], 16);
                for (int i = 1; i < words.Length; i++) data[i - 1] = Convert.ToByte(words[i], 16);
            }
            catch (System.Exception)
            {
                SendStatus = "Not a hex frame: " + txtSend.Text;
                return;
            }
            SendStatus = "";
            // Any id above 0x7FF is sent as extended, so a small id can't be sent as an extended
            // frame.
            Program.mcx.SendCANFrame(cobid, cobid > 0x7FF, data);
        }

        private void btnSendCOM_Click(object sender, EventArgs e)
        {
            if (txtSend.Text.Length == 0) return;
            SendStatus = "";
            // Encoding.ASCII turns each non-ASCII character into '?'.
            Program.mcx.SendCOMFrame(System.Text.Encoding.ASCII.GetBytes(txtSend.Text));
        }
    }
}
