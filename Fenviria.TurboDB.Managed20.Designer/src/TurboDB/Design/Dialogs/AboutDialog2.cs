/*
 * Shows an about box with the runtime library version and license details read from the calling
 * assembly's resources. The constructor builds the controls through InitializeComponent, then
 * replaces designer texts with the version, edition, user, serial number and product title taken
 * from the license. Afterwards it sets the fixed texts from the constants. If license loading
 * fails, the error appears in a message box and the dialog still opens. Clicking the link opens
 * the homepage in the default browser.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using Fenviria.Utilities;
using Fenviria.TurboDBManaged;
using System.Text;
using System.Diagnostics;

namespace FenviRia.TurboDB.Design.Dialogs
{
	public class AboutDialog2 : Form {

        private const string sTitleTxt11 = "for .NET 1.1";
        private const string sTitleTxt20 = "for .NET 2.0";
        private const string sTitleTxt = "TurboDB 5";
        private const string sTitleTxtMng = "TurboDB Managed";
        private const string sAboutTxt = "About";
        private const string sCopyRightTxt = "© 1998-2007 by fenviria GmbH, Sampletown";
        private const string sMoreInfoTxt = "For more information and free downloads come to ";
        private const string sWarningTxt = "This computer program is protected by law and international treaties. Unauthorized reproduction of this program, or any portion of it, may result in severe civil and criminal penalties, and will be prosecuted to the maximum extent possible under the law.";

        private const string sCloseTxt = "&Close";
        private const string sLicenseTxt = " License Information ";
        private const string sUserTxt = "Registered User";
        private const string sSerialTxt = "Serial Number";

        private PictureBox pictureBox1;
		private Label TitleLabel;

		private Label CopyrightLabel;
		private GroupBox LicenseInfoGroupBox;
		private Label WarningLabel;

		private Label MoreInfoLabel;
		private LinkLabel HomepageLink;
		private Label UserLabel;
		private Label SerialLabel;
		private Label SerialInfo;

		private System.ComponentModel.Container components = null;
		private Label UserInfo;
        private Label VersionLabel;
        private Label EditionLabel;
        
        /// <summary>
        /// InitializeComponent must run first, because every label filled below is created there
        /// and would still be null before it.
        /// </summary>
        public AboutDialog2(TurboDBConnection connection, Assembly callingAssembly) {
            InitializeComponent();

            // get the TurboDB rt library version
            Assembly TurboDBAssembly = Assembly.GetAssembly(typeof(TurboDBConnection));
            // The version comes from the assembly that defines TurboDBConnection; the connection
            // argument itself is not read here.
            VersionLabel.Text = "Version " + TurboDBAssembly.GetName().Version.ToString();

            // Load License Information ----
            try {
                // License data for product code "TM3" is loaded from callingAssembly's resources
                // before the license object is created. If either step throws, the catch block
                // runs and the labels keep their designer texts.
                FenviriaLicense.ReadFromResource(callingAssembly, "TM3", 0L);
                FenviriaLicense license = new FenviriaLicense("TM3", LicenseLevel.Design, "Design-Time User", "Design-Time Company");

                if (license != null) {
                    if (license.LicenseKey != null) {
                        // The edition is chosen by a case-sensitive substring test. "Trial User"
                        // contains "Trial" at index 0, giving Trial Edition, while "trial user" or
                        // any other name gives Professional Edition.
                        if (license.UserName.ToString().IndexOf("Trial") >= 0)
                            EditionLabel.Text = "Trial Edition";
                        else
                            EditionLabel.Text = "Professional Edition";

                        UserInfo.Text = license.UserName + "\n\r" + license.CompanyName;
                        SerialInfo.Text = license.SerialNumber;

                        // Unknown product codes fall through to the plain "TurboDB" title.
                        switch (license.ProductCode) {
                            case "TM3": TitleLabel.Text = "TurboDB Managed for .NET 2.0"; break;
                            case "TN5": TitleLabel.Text = "TurboDB 5 for .NET 2.0"; break;
                            default: TitleLabel.Text = "TurboDB"; break;
                        }
                    }
                    else
                        TitleLabel.Text = "TurboDB Managed for .NET 2.0";

                }
            }
            catch (Exception x) {
                // The error is only reported; the constructor continues, so the dialog still
                // shows.
                MessageBox.Show(x.Message);
            }

            // These lines sit after the try block, so the fixed texts are set even when license
            // loading fails.
            CopyrightLabel.Text = sCopyRightTxt;
            MoreInfoLabel.Text = sMoreInfoTxt;
            WarningLabel.Text = sWarningTxt;
            LicenseInfoGroupBox.Text = sLicenseTxt;
            UserLabel.Text = sUserTxt;
            SerialLabel.Text = sSerialTxt;
        }

		/// <summary>
		/// Owned components are released only when disposing is true.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutDialog2));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.HomepageLink = new System.Windows.Forms.LinkLabel();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.EditionLabel = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.CopyrightLabel = new System.Windows.Forms.Label();
            this.UserInfo = new System.Windows.Forms.Label();
            this.SerialInfo = new System.Windows.Forms.Label();
            this.SerialLabel = new System.Windows.Forms.Label();
            this.UserLabel = new System.Windows.Forms.Label();
            this.LicenseInfoGroupBox = new System.Windows.Forms.GroupBox();
            this.MoreInfoLabel = new System.Windows.Forms.Label();
            this.WarningLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.LicenseInfoGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(10, 10);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(70, 200);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // HomepageLink
            // 
            this.HomepageLink.Location = new System.Drawing.Point(256, 216);
            this.HomepageLink.Name = "HomepageLink";
            this.HomepageLink.Size = new System.Drawing.Size(140, 13);
            this.HomepageLink.TabIndex = 7;
            this.HomepageLink.TabStop = true;
            this.HomepageLink.Text = "http://www.fenviria.example";
            this.HomepageLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HomepageLink_LinkClicked);
            // 
            // TitleLabel
            // 
            this.TitleLabel.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold);
            this.TitleLabel.ForeColor = System.Drawing.Color.Navy;
            this.TitleLabel.Location = new System.Drawing.Point(91, 10);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(345, 23);
            this.TitleLabel.TabIndex = 1;
            this.TitleLabel.Text = "TurboDB 5 for .NET";
            this.TitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // EditionLabel
            // 
            this.EditionLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold);
            this.EditionLabel.ForeColor = System.Drawing.Color.Navy;
            this.EditionLabel.Location = new System.Drawing.Point(91, 55);
            this.EditionLabel.Name = "EditionLabel";
            this.EditionLabel.Size = new System.Drawing.Size(345, 13);
            this.EditionLabel.TabIndex = 9;
            this.EditionLabel.Text = "Trial Edition";
            this.EditionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // VersionLabel
            // 
            this.VersionLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold);
            this.VersionLabel.ForeColor = System.Drawing.Color.Navy;
            this.VersionLabel.Location = new System.Drawing.Point(91, 33);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(345, 13);
            this.VersionLabel.TabIndex = 8;
            this.VersionLabel.Text = "Version 0.0.0.0";
            this.VersionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CopyrightLabel
            // 
            this.CopyrightLabel.Font = new System.Drawing.Font("Arial", 8.25F);
            this.CopyrightLabel.Location = new System.Drawing.Point(91, 197);
            this.CopyrightLabel.Name = "CopyrightLabel";
            this.CopyrightLabel.Size = new System.Drawing.Size(345, 13);
            this.CopyrightLabel.TabIndex = 3;
            this.CopyrightLabel.Text = sCopyRightTxt;
            this.CopyrightLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UserInfo
            // 
            this.UserInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.UserInfo.ForeColor = System.Drawing.Color.Navy;
            this.UserInfo.Location = new System.Drawing.Point(14, 31);
            this.UserInfo.Name = "UserInfo";
            this.UserInfo.Size = new System.Drawing.Size(321, 33);
            this.UserInfo.TabIndex = 1;
            this.UserInfo.Text = "not available";
            // 
            // SerialInfo
            // 
            this.SerialInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.SerialInfo.ForeColor = System.Drawing.Color.Navy;
            this.SerialInfo.Location = new System.Drawing.Point(14, 86);
            this.SerialInfo.Name = "SerialInfo";
            this.SerialInfo.Size = new System.Drawing.Size(321, 13);
            this.SerialInfo.TabIndex = 3;
            this.SerialInfo.Text = "not available";
            // 
            // SerialLabel
            // 
            this.SerialLabel.Location = new System.Drawing.Point(6, 70);
            this.SerialLabel.Name = "SerialLabel";
            this.SerialLabel.Size = new System.Drawing.Size(152, 13);
            this.SerialLabel.TabIndex = 2;
            this.SerialLabel.Text = "Serial Number";
            // 
            // UserLabel
            // 
            this.UserLabel.Location = new System.Drawing.Point(6, 18);
            this.UserLabel.Name = "UserLabel";
            this.UserLabel.Size = new System.Drawing.Size(152, 13);
            this.UserLabel.TabIndex = 0;
            this.UserLabel.Text = "Registrated User";
            // 
            // LicenseInfoGroupBox
            // 
            this.LicenseInfoGroupBox.Controls.Add(this.SerialInfo);
            this.LicenseInfoGroupBox.Controls.Add(this.SerialLabel);
            this.LicenseInfoGroupBox.Controls.Add(this.UserLabel);
            this.LicenseInfoGroupBox.Controls.Add(this.UserInfo);
            this.LicenseInfoGroupBox.Location = new System.Drawing.Point(91, 83);
            this.LicenseInfoGroupBox.Name = "LicenseInfoGroupBox";
            this.LicenseInfoGroupBox.Size = new System.Drawing.Size(345, 111);
            this.LicenseInfoGroupBox.TabIndex = 4;
            this.LicenseInfoGroupBox.TabStop = false;
            this.LicenseInfoGroupBox.Text = "License Information";
            // 
            // MoreInfoLabel
            // 
            this.MoreInfoLabel.Location = new System.Drawing.Point(8, 216);
            this.MoreInfoLabel.Name = "MoreInfoLabel";
            this.MoreInfoLabel.Size = new System.Drawing.Size(254, 13);
            this.MoreInfoLabel.TabIndex = 6;
            this.MoreInfoLabel.Text = "For more information and free downloads come to";
            // 
            // WarningLabel
            // 
            this.WarningLabel.ForeColor = System.Drawing.Color.Gray;
            this.WarningLabel.Location = new System.Drawing.Point(10, 240);
            this.WarningLabel.Name = "WarningLabel";
            this.WarningLabel.Size = new System.Drawing.Size(426, 56);
            this.WarningLabel.TabIndex = 5;
            this.WarningLabel.Text = resources.GetString("WarningLabel.Text");
            // 
            // AboutDialog2
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(448, 303);
            this.Controls.Add(this.EditionLabel);
            this.Controls.Add(this.HomepageLink);
            this.Controls.Add(this.MoreInfoLabel);
            this.Controls.Add(this.WarningLabel);
            this.Controls.Add(this.CopyrightLabel);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.LicenseInfoGroupBox);
            this.Controls.Add(this.VersionLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About TurboDB 5";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.LicenseInfoGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		private void HomepageLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			try {
				// The link is marked visited before the launch, so it shows as visited even if
				// starting the browser fails.
				HomepageLink.LinkVisited = true;  
				// Any exception from the launch is swallowed, so a failed click leaves the dialog
				// open without an error.
				Process.Start("http://www.fenviria.example");
            } catch { }
		}
    }
}
