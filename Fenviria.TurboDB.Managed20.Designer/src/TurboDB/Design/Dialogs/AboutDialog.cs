/*
 * An about box that builds its controls in InitializeComponent and then, in the constructor,
 * replaces several designer-set label texts with the class constants and a version string. The
 * version is read from the assembly that defines TurboDBConnection. Clicking the homepage link
 * marks it visited and asks the OS to open the site, ignoring any failure. Dispose releases the
 * designer component container before the base form.
 */
#region


using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Fenviria.TurboDBManaged;

#endregion


namespace FenviRia.TurboDB.Design.Dialogs

{

	public class AboutDialog : System.Windows.Forms.Form
	{
		private const string sTitleTxt11 = "for .NET 1.1";
		private const string sTitleTxt20 = "for .NET 2.0";
		private const string sTitleTxt = "TurboDB 5";
		private const string sTitleTxtMng = "TurboDB Managed";
		private const string sAboutTxt = "About";
		private const string sCopyRightTxt = "© 1998-2007 by fenviria GmbH, Sampletown, Germany";
		private const string sMoreInfoTxt = "For more information and free downloads come to ";
		private const string sWarningTxt =
			"This computer program is protected by law and international treaties. " +
			"Unauthorized reproduction of this program, or any portion of it, may result in severe civil and criminal penalties, " +
			"and will be prosecuted to the maximum extent possible under the law.";
		private const string sCloseTxt = "&Close";
		private const string sLicenseTxt = " License Information ";
		private const string sUserTxt = "Registered User";
		private const string sSerialTxt = "Serial Number";

		#region ctor
							
		public AboutDialog(TurboDBConnection connection)
		{
			// Must run first: the labels are created here, so setting their text earlier would
			// dereference null fields.
			InitializeComponent();
			// Locates the assembly defining TurboDBConnection, not this designer assembly, so the
			// shown version follows the database library.
			System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetAssembly(typeof(TurboDBConnection));
			EditionLabel.Text = "Version " + thisAssembly.GetName().Version.ToString();
			CopyrightLabel.Text = sCopyRightTxt;
			MoreInfoLabel.Text = sMoreInfoTxt;
			// Overrides the text InitializeComponent loaded from the resource file.
			WarningLabel.Text = sWarningTxt;
			CopyrightLabel.Text = sCopyRightTxt;
			TitleLabel.Text = sTitleTxtMng;
		}

		#endregion ctor


		#region Clean up

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components stays null unless the designer adds container-tracked parts, so the check
			// avoids a null dereference.
			if (disposing && components != null) 
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label TitleLabel;
		private System.Windows.Forms.Label EditionLabel;
		private System.Windows.Forms.Label CopyrightLabel;
		private System.Windows.Forms.Label WarningLabel;
		private System.Windows.Forms.Label MoreInfoLabel;
		private System.Windows.Forms.LinkLabel HomepageLink;

		#endregion Clean up


		#region Designer generated code

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutDialog));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.TitleLabel = new System.Windows.Forms.Label();
			this.EditionLabel = new System.Windows.Forms.Label();
			this.CopyrightLabel = new System.Windows.Forms.Label();
			this.WarningLabel = new System.Windows.Forms.Label();
			this.MoreInfoLabel = new System.Windows.Forms.Label();
			this.HomepageLink = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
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
			// TitleLabel
			// 
			this.TitleLabel.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.TitleLabel.ForeColor = System.Drawing.Color.Navy;
			this.TitleLabel.Location = new System.Drawing.Point(90, 10);
			this.TitleLabel.Name = "TitleLabel";
			this.TitleLabel.Size = new System.Drawing.Size(340, 23);
			this.TitleLabel.TabIndex = 1;
			this.TitleLabel.Text = "TurboDB 5 for .NET";
			this.TitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// EditionLabel
			// 
			this.EditionLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.EditionLabel.ForeColor = System.Drawing.Color.Navy;
			this.EditionLabel.Location = new System.Drawing.Point(90, 34);
			this.EditionLabel.Name = "EditionLabel";
			this.EditionLabel.Size = new System.Drawing.Size(340, 14);
			this.EditionLabel.TabIndex = 2;
			this.EditionLabel.Text = "Trial Edition";
			this.EditionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// CopyrightLabel
			// 
			this.CopyrightLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.CopyrightLabel.Location = new System.Drawing.Point(90, 50);
			this.CopyrightLabel.Name = "CopyrightLabel";
			this.CopyrightLabel.Size = new System.Drawing.Size(340, 14);
			this.CopyrightLabel.TabIndex = 3;
			this.CopyrightLabel.Text = "© 1998-2006 by fenviRia GmbH, Sampletown, Germany";
			this.CopyrightLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// WarningLabel
			// 
			this.WarningLabel.ForeColor = System.Drawing.Color.Gray;
			this.WarningLabel.Location = new System.Drawing.Point(91, 140);
			this.WarningLabel.Name = "WarningLabel";
			this.WarningLabel.Size = new System.Drawing.Size(339, 70);
			this.WarningLabel.TabIndex = 5;
			this.WarningLabel.Text = resources.GetString("WarningLabel.Text");
			this.WarningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// MoreInfoLabel
			// 
			this.MoreInfoLabel.Location = new System.Drawing.Point(91, 97);
			this.MoreInfoLabel.Name = "MoreInfoLabel";
			this.MoreInfoLabel.Size = new System.Drawing.Size(339, 13);
			this.MoreInfoLabel.TabIndex = 6;
			this.MoreInfoLabel.Text = "For more information and free downloads come to";
			this.MoreInfoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// HomepageLink
			// 
			this.HomepageLink.Location = new System.Drawing.Point(91, 110);
			this.HomepageLink.Name = "HomepageLink";
			this.HomepageLink.Size = new System.Drawing.Size(339, 15);
			this.HomepageLink.TabIndex = 7;
			this.HomepageLink.TabStop = true;
			this.HomepageLink.Text = "http://www.fenviria.example";
			this.HomepageLink.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.HomepageLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HomepageLink_LinkClicked);
			// 
			// AboutDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(448, 220);
			this.Controls.Add(this.HomepageLink);
			this.Controls.Add(this.MoreInfoLabel);
			this.Controls.Add(this.WarningLabel);
			this.Controls.Add(this.CopyrightLabel);
			this.Controls.Add(this.EditionLabel);
			this.Controls.Add(this.TitleLabel);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About TurboDB 5";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion Designer generated code

		private void HomepageLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Any exception from launching the URL is swallowed so the dialog stays open.
			try
			{
				// Set before the launch, so the link shows as visited even if the launch throws.
				HomepageLink.LinkVisited = true;
				System.Diagnostics.Process.Start("http://www.fenviria.example");
			}
			catch
			{
			}
		}

	}
}
