/*
 * Shows a dialog for choosing a MyK device, the time format for displayed frames, and file-log and
 * display options. On load it lists the devices reported by Program.mcx.MyK.Initialize and reads
 * the current choices from frmMain's static settings. While the dialog is open, a timer turns the
 * time-format radio labels into live sample timestamps. OK writes every choice back to Program.mcx
 * and frmMain before closing. Cancel closes without writing anything. The serial array filled
 * during load is what OK uses to turn the chosen list index back into an ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    public class CanConfig : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox txtMyK;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox txtSpeed;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox chkAuto;
        private System.Windows.Forms.GroupBox selTimeFormat;
        private System.Windows.Forms.RadioButton radTimemmmm;
        private System.Windows.Forms.RadioButton radTimeSSmmm;
        private System.Windows.Forms.RadioButton radTimeHHMM;
        private System.Windows.Forms.Timer tmrRefresh;
        private System.Windows.Forms.CheckBox chkEnableFileLog;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.TextBox txtCanLogFileName;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.RadioButton radTimeNone;
        private System.Windows.Forms.CheckBox chkDecodeFrames;
        private System.Windows.Forms.CheckBox chkHideHB;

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
            this.txtMyK = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtSpeed = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.chkAuto = new System.Windows.Forms.CheckBox();
            this.selTimeFormat = new System.Windows.Forms.GroupBox();
            this.radTimeNone = new System.Windows.Forms.RadioButton();
            this.radTimemmmm = new System.Windows.Forms.RadioButton();
            this.radTimeSSmmm = new System.Windows.Forms.RadioButton();
            this.radTimeHHMM = new System.Windows.Forms.RadioButton();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.chkEnableFileLog = new System.Windows.Forms.CheckBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.txtCanLogFileName = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.chkDecodeFrames = new System.Windows.Forms.CheckBox();
            this.chkHideHB = new System.Windows.Forms.CheckBox();
            this.selTimeFormat.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtMyK
            // 
            this.txtMyK.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.txtMyK.FormattingEnabled = true;
            this.txtMyK.Location = new System.Drawing.Point(96, 16);
            this.txtMyK.Name = "txtMyK";
            this.txtMyK.Size = new System.Drawing.Size(136, 21);
            this.txtMyK.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(32, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "MyK:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(32, 56);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "Speed:";
            this.label2.Visible = false;
            // 
            // txtSpeed
            // 
            this.txtSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.txtSpeed.FormattingEnabled = true;
            this.txtSpeed.Items.AddRange(new object[] {
            "20 kbps",
            "50 kbps",
            "125 kbps",
            "250 kbps",
            "500 kbps",
            "1000 kbps"});
            this.txtSpeed.Location = new System.Drawing.Point(96, 56);
            this.txtSpeed.Name = "txtSpeed";
            this.txtSpeed.Size = new System.Drawing.Size(88, 21);
            this.txtSpeed.TabIndex = 2;
            this.txtSpeed.Visible = false;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOK.Location = new System.Drawing.Point(24, 273);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(96, 40);
            this.btnOK.TabIndex = 10;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(246, 273);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(96, 40);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // chkAuto
            // 
            this.chkAuto.AutoSize = true;
            this.chkAuto.Location = new System.Drawing.Point(200, 56);
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Size = new System.Drawing.Size(48, 17);
            this.chkAuto.TabIndex = 11;
            this.chkAuto.Text = "Auto";
            this.chkAuto.UseVisualStyleBackColor = true;
            this.chkAuto.Visible = false;
            // 
            // selTimeFormat
            // 
            this.selTimeFormat.Controls.Add(this.radTimeNone);
            this.selTimeFormat.Controls.Add(this.radTimemmmm);
            this.selTimeFormat.Controls.Add(this.radTimeSSmmm);
            this.selTimeFormat.Controls.Add(this.radTimeHHMM);
            this.selTimeFormat.Location = new System.Drawing.Point(47, 94);
            this.selTimeFormat.Name = "selTimeFormat";
            this.selTimeFormat.Size = new System.Drawing.Size(276, 97);
            this.selTimeFormat.TabIndex = 12;
            this.selTimeFormat.TabStop = false;
            this.selTimeFormat.Text = "Time format";
            // 
            // radTimeNone
            // 
            this.radTimeNone.Location = new System.Drawing.Point(163, 24);
            this.radTimeNone.Name = "radTimeNone";
            this.radTimeNone.Size = new System.Drawing.Size(107, 17);
            this.radTimeNone.TabIndex = 3;
            this.radTimeNone.TabStop = true;
            this.radTimeNone.Text = "(no time)";
            this.radTimeNone.UseVisualStyleBackColor = true;
            // 
            // radTimemmmm
            // 
            this.radTimemmmm.Location = new System.Drawing.Point(17, 66);
            this.radTimemmmm.Name = "radTimemmmm";
            this.radTimemmmm.Size = new System.Drawing.Size(120, 17);
            this.radTimemmmm.TabIndex = 2;
            this.radTimemmmm.TabStop = true;
            this.radTimemmmm.Text = "mmmm";
            this.radTimemmmm.UseVisualStyleBackColor = true;
            // 
            // radTimeSSmmm
            // 
            this.radTimeSSmmm.Location = new System.Drawing.Point(17, 43);
            this.radTimeSSmmm.Name = "radTimeSSmmm";
            this.radTimeSSmmm.Size = new System.Drawing.Size(120, 17);
            this.radTimeSSmmm.TabIndex = 1;
            this.radTimeSSmmm.TabStop = true;
            this.radTimeSSmmm.Text = "ss.mmm";
            this.radTimeSSmmm.UseVisualStyleBackColor = true;
            // 
            // radTimeHHMM
            // 
            this.radTimeHHMM.Location = new System.Drawing.Point(17, 20);
            this.radTimeHHMM.Name = "radTimeHHMM";
            this.radTimeHHMM.Size = new System.Drawing.Size(120, 24);
            this.radTimeHHMM.TabIndex = 0;
            this.radTimeHHMM.TabStop = true;
            this.radTimeHHMM.Text = "hh:mm:ss.mmm";
            this.radTimeHHMM.UseVisualStyleBackColor = true;
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Enabled = true;
            this.tmrRefresh.Interval = 13;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // chkEnableFileLog
            // 
            this.chkEnableFileLog.AutoSize = true;
            this.chkEnableFileLog.Location = new System.Drawing.Point(25, 204);
            this.chkEnableFileLog.Name = "chkEnableFileLog";
            this.chkEnableFileLog.Size = new System.Drawing.Size(92, 17);
            this.chkEnableFileLog.TabIndex = 13;
            this.chkEnableFileLog.Text = "Enable file log";
            this.chkEnableFileLog.UseVisualStyleBackColor = true;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.CheckFileExists = false;
            this.openFileDialog1.DefaultExt = "log";
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
            this.openFileDialog1.Title = "Select log file name";
            // 
            // txtCanLogFileName
            // 
            this.txtCanLogFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCanLogFileName.Location = new System.Drawing.Point(26, 226);
            this.txtCanLogFileName.Name = "txtCanLogFileName";
            this.txtCanLogFileName.Size = new System.Drawing.Size(297, 20);
            this.txtCanLogFileName.TabIndex = 14;
            this.txtCanLogFileName.Text = "canlog.log";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(327, 224);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(33, 22);
            this.btnBrowse.TabIndex = 15;
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // chkDecodeFrames
            // 
            this.chkDecodeFrames.Checked = true;
            this.chkDecodeFrames.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDecodeFrames.Location = new System.Drawing.Point(123, 203);
            this.chkDecodeFrames.Name = "chkDecodeFrames";
            this.chkDecodeFrames.Size = new System.Drawing.Size(109, 17);
            this.chkDecodeFrames.TabIndex = 17;
            this.chkDecodeFrames.Text = "Decode frames";
            this.chkDecodeFrames.UseVisualStyleBackColor = true;
            // 
            // chkHideHB
            // 
            this.chkHideHB.Checked = true;
            this.chkHideHB.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkHideHB.Location = new System.Drawing.Point(229, 201);
            this.chkHideHB.Name = "chkHideHB";
            this.chkHideHB.Size = new System.Drawing.Size(122, 17);
            this.chkHideHB.TabIndex = 17;
            this.chkHideHB.Text = "Hide Heartbeat";
            this.chkHideHB.UseVisualStyleBackColor = true;
            // 
            // CanConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(372, 325);
            this.Controls.Add(this.chkHideHB);
            this.Controls.Add(this.chkDecodeFrames);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtCanLogFileName);
            this.Controls.Add(this.chkEnableFileLog);
            this.Controls.Add(this.selTimeFormat);
            this.Controls.Add(this.chkAuto);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtSpeed);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtMyK);
            this.Name = "CanConfig";
            this.Text = "ComConfig";
            this.Load += new System.EventHandler(this.CanConfig_Load);
            this.selTimeFormat.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public CanConfig()
        {
            InitializeComponent();
        }

        private void CanConfig_Load(object sender, EventArgs e)
        {
            string[] names;

            // Initialize fills ser and names. The loop below reads names[i] for each index of ser,
            // so names needs at least as many entries as ser.
            Program.mcx.MyK.Initialize(out ser, out names);

            txtMyK.Items.Clear();
            txtMyK.Items.Add("(Auto)");
            // "(Auto)" at index 0 stays selected when no listed serial matches the stored MyK_ID.
            txtMyK.SelectedIndex = 0;

            for (int i = 0; i < ser.Length; i++)
            {
                txtMyK.Items.Add(ser[i] + " - " + names[i]);

                if (Program.mcx.MyK_ID != null && Program.mcx.MyK_ID == ser[i])
                {
                    // Adds one to skip the "(Auto)" entry; for example, a match on ser[0] selects
                    // list index 1.
                    txtMyK.SelectedIndex = i + 1;
                }
            }

            // EnterTime is the zero point for the ss.mmm and mmmm previews drawn by the timer.
            EnterTime = DateTime.Now;
            // Codes 0 to 3 map to none, ss.mmm, mmmm and hh:mm:ss.mmm. A value outside that range
            // leaves every button unchecked.
            radTimeNone.Checked = frmMain.TimeFormat == 0;
            radTimeSSmmm.Checked = frmMain.TimeFormat == 1;
            radTimemmmm.Checked = frmMain.TimeFormat == 2;
            radTimeHHMM.Checked = frmMain.TimeFormat == 3;

            txtCanLogFileName.Text = frmMain.CanLogFile;
            chkEnableFileLog.Checked = frmMain.CanLogEnabled;
            chkDecodeFrames.Checked = frmMain.CanLogDecodeFrames;
            chkHideHB.Checked = frmMain.CanHideHB;

        }

        private DateTime EnterTime;
        private string[] ser;

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Index 0 ("(Auto)") or -1 (nothing selected) clears the ID. Otherwise one is
            // subtracted, so index 2 maps to ser[1].
            if (txtMyK.SelectedIndex <= 0)
            {
                Program.mcx.MyK_ID = null;
            }
            else
            {
                Program.mcx.MyK_ID = ser[txtMyK.SelectedIndex - 1];
            }

            // If no button is checked, TimeFormat keeps its previous value.
            if (radTimeNone.Checked)
            {
                frmMain.TimeFormat = 0;
            }
            else if (radTimeHHMM.Checked)
            {
                frmMain.TimeFormat = 3;
            }
            else if (radTimeSSmmm.Checked)
            {
                frmMain.TimeFormat = 1;
            }
            else if (radTimemmmm.Checked)
            {
                frmMain.TimeFormat = 2;
            }

            // These settings go straight into frmMain's static fields. Only OK reaches this point;
            // Cancel closes without saving.
            frmMain.CanLogFile = txtCanLogFileName.Text;
            frmMain.CanLogEnabled = chkEnableFileLog.Checked;
            frmMain.CanLogDecodeFrames = chkDecodeFrames.Checked;
            frmMain.CanHideHB = chkHideHB.Checked;

            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs every 13 ms while the form is open. For example, 2.5 s after loading, the previews
        /// read "2.500 s" and "2500 ms".
        /// </summary>
        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            TimeSpan diff = DateTime.Now - EnterTime;
            radTimeHHMM.Text = DateTime.Now.ToString("HH:mm:ss.fff");
            radTimeSSmmm.Text = diff.TotalSeconds.ToString("###0.000 s", System.Globalization.CultureInfo.InvariantCulture);
            radTimemmmm.Text = ((int)diff.TotalMilliseconds).ToString() + " ms";

        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // The current name seeds the dialog. CheckFileExists is false, so a new file name can
            // be chosen. The text box changes only when the dialog returns OK.
            openFileDialog1.FileName = txtCanLogFileName.Text;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtCanLogFileName.Text = openFileDialog1.FileName;
            }
        }
    }
}
