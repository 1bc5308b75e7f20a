/*
 * An about window that shows static product text, a logo, a link, and two runtime values. Callers
 * set m_tGpsHardwareInfo and m_dBytesTransferred before the form loads, and AboutForm_Load copies
 * them into the two grey labels. Clicking the link label opens the address in a browser.
 */
namespace CaldaRa
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class AboutForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.PictureBox MellazoLogoPictureBox;
        private System.Windows.Forms.Label MellazoNameLabel;
        private System.Windows.Forms.Label MellazoCopyrightLabel;
        private System.Windows.Forms.LinkLabel MellazoLinkLabel;
        private System.Windows.Forms.Label GpsInfoLabel;
        private System.Windows.Forms.Label BytesTransferredLabel;

		/// <summary>
		/// Raw byte count. It is read only once, in AboutForm_Load, so a change made after loading
		/// is not shown.
		/// </summary>
		public double m_dBytesTransferred = 0;


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            this.MellazoLogoPictureBox = new System.Windows.Forms.PictureBox();
            this.MellazoNameLabel = new System.Windows.Forms.Label();
            this.MellazoCopyrightLabel = new System.Windows.Forms.Label();
            this.MellazoLinkLabel = new System.Windows.Forms.LinkLabel();
            this.GpsInfoLabel = new System.Windows.Forms.Label();
            this.BytesTransferredLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // MellazoLogoPictureBox
            // 
            this.MellazoLogoPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MellazoLogoPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("MellazoLogoPictureBox.Image")));
            this.MellazoLogoPictureBox.Location = new System.Drawing.Point(32, 3);
            this.MellazoLogoPictureBox.Name = "MellazoLogoPictureBox";
            this.MellazoLogoPictureBox.Size = new System.Drawing.Size(176, 176);
            this.MellazoLogoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.MellazoLogoPictureBox.Click += new System.EventHandler(this.MellazoLogoPictureBox_Click);
            // 
            // MellazoNameLabel
            // 
            this.MellazoNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MellazoNameLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.MellazoNameLabel.Location = new System.Drawing.Point(10, 182);
            this.MellazoNameLabel.Name = "MellazoNameLabel";
            this.MellazoNameLabel.Size = new System.Drawing.Size(220, 20);
            this.MellazoNameLabel.Text = "mellazo GPS Photo - V. 1.0 beta 4";
            this.MellazoNameLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // MellazoCopyrightLabel
            // 
            this.MellazoCopyrightLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MellazoCopyrightLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.MellazoCopyrightLabel.Location = new System.Drawing.Point(10, 202);
            this.MellazoCopyrightLabel.Name = "MellazoCopyrightLabel";
            this.MellazoCopyrightLabel.Size = new System.Drawing.Size(220, 20);
            this.MellazoCopyrightLabel.Text = "(c) 2007 mellazo GmbH";
            this.MellazoCopyrightLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // MellazoLinkLabel
            // 
            this.MellazoLinkLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MellazoLinkLabel.Location = new System.Drawing.Point(10, 222);
            this.MellazoLinkLabel.Name = "MellazoLinkLabel";
            this.MellazoLinkLabel.Size = new System.Drawing.Size(220, 20);
            this.MellazoLinkLabel.TabIndex = 4;
            this.MellazoLinkLabel.Text = "http://www.vendor.example";
            this.MellazoLinkLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.MellazoLinkLabel.Click += new System.EventHandler(this.MellazoLinkLabel_Click);
            // 
            // GpsInfoLabel
            // 
            this.GpsInfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.GpsInfoLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(191)), ((System.Byte)(191)), ((System.Byte)(191)));
            this.GpsInfoLabel.Location = new System.Drawing.Point(10, 262);
            this.GpsInfoLabel.Name = "GpsInfoLabel";
            this.GpsInfoLabel.Size = new System.Drawing.Size(220, 20);
            this.GpsInfoLabel.Text = "GPS Receiver Hardware";
            this.GpsInfoLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // BytesTransferredLabel
            // 
            this.BytesTransferredLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.BytesTransferredLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(191)), ((System.Byte)(191)), ((System.Byte)(191)));
            this.BytesTransferredLabel.Location = new System.Drawing.Point(10, 242);
            this.BytesTransferredLabel.Name = "BytesTransferredLabel";
            this.BytesTransferredLabel.Size = new System.Drawing.Size(220, 20);
            this.BytesTransferredLabel.Text = "0 KiB transferred";
            this.BytesTransferredLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Controls.Add(this.BytesTransferredLabel);
            this.Controls.Add(this.GpsInfoLabel);
            this.Controls.Add(this.MellazoLinkLabel);
            this.Controls.Add(this.MellazoCopyrightLabel);
            this.Controls.Add(this.MellazoNameLabel);
            this.Controls.Add(this.MellazoLogoPictureBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AboutForm";
            this.Text = "mellazo GPS Photo";
            this.Load += new System.EventHandler(this.AboutForm_Load);
            this.ResumeLayout(false);
        }

		/// <summary>
		/// Text for the GPS label. It replaces the designer text when the form loads, so an empty
		/// string leaves that label blank.
		/// </summary>
		public string m_tGpsHardwareInfo = "";


		public AboutForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void MellazoLogoPictureBox_Click(object sender, System.EventArgs e)
        {
        }

        private void AboutForm_Load(object sender, System.EventArgs e)
        {
			GpsInfoLabel.Text = m_tGpsHardwareInfo;
			// Integer division to whole KiB, grouped by "###,##0". For example, 2560000 bytes
			// gives 2,500 KiB, and anything under 1024 bytes shows "0 KiB".
			BytesTransferredLabel.Text = ((int)(m_dBytesTransferred / 1024)).ToString("###,##0") + " KiB";
        }

        private void MellazoLinkLabel_Click(object sender, System.EventArgs e)
        {
            // Starting a process with a URL as the file name hands it to the shell, which opens it
            // in the registered browser; on Unix xdg-open does that.
            System.Diagnostics.Process tProcess = new System.Diagnostics.Process();
            tProcess.StartInfo.FileName = "http://www.vendor.example";
            // On Unix the address becomes the argument to xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Unix) { tProcess.StartInfo.Arguments = tProcess.StartInfo.FileName; tProcess.StartInfo.FileName = "xdg-open"; }
            tProcess.Start();
            tProcess.Dispose();
        }
    }
}
