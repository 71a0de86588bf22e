using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    public class frmMain : Form
    {
        public static int TimeFormat = 3;
        public static string CanLogFile = "canlog.log";
        public static bool CanLogEnabled = false;
        public static bool CanLogDecodeFrames = true;
        public static bool CanHideHB = true;
        public static bool DebugMyKCommunication = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnCanConfig;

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
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 400);
            this.Controls.Add(this.btnCanConfig);
            this.Controls.Add(this.btnStart);
            this.Name = "frmMain";
            this.Text = "MCXVPortConnector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.ResumeLayout(false);
        }

        public frmMain()
        {
            InitializeComponent();
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            if (Program.mcx.IsActive())
            {
                Program.mcx.Stop();
            }
            else
            {
                Program.mcx.Start(new SerialPort(), Program.mcx.MyK_ID);
            }
            btnStart.Text = Program.mcx.IsActive() ? "Stop" : "Start";
        }

        private void btnCanConfig_Click(object sender, EventArgs e)
        {
            new CanConfig().ShowDialog();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            Program.mcx.Stop();
        }
    }
}
