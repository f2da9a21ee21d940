/*
 * Modal picker for a database file that round-trips a connection string. The setter parses the
 * string into a shared DbConnectionStringBuilder and shows only the DataSource value. The getter
 * writes the edited path back into the builder before rebuilding the string. Browse fills the path
 * box. OK can create the database first and closes the form only if nothing throws.
 */
using System;
using System.Data.Common;
using System.Windows.Forms;

using Fenviria.TurboDBManaged;

namespace FenviRia.TurboDB.Design.Dialogs
{
	/// <summary>
	/// Picks a database file, or creates a new one, and gives back the connection string. Keys of
	/// the connection string other than DataSource are kept as they were.
	/// </summary>
	public class SelectDatabaseDlg : System.Windows.Forms.Form
	{
		private const string sDataSourceKey = "DataSource";
		private const string sFilter = "TurboDB Database Files|*.tdbd|All Files|*.*";

		private DbConnectionStringBuilder builder = new DbConnectionStringBuilder();

		private System.Windows.Forms.Label DatabaseLabel;
		private System.Windows.Forms.TextBox DatabaseBox;
		private System.Windows.Forms.Button BrowseButton;
		private System.Windows.Forms.CheckBox CreateBox;
		private System.Windows.Forms.Label ErrorLabel;
		private System.Windows.Forms.Button OkBtn;
		private System.Windows.Forms.Button CancelBtn;

		public SelectDatabaseDlg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The connection string of the chosen database.
		/// </summary>
		public string ConnectionString
		{
			get
			{
				// For example, after setting a string with DataSource=a.tdbd and one other key,
				// editing the box to b.tdbd returns DataSource=b.tdbd with that other key intact.
				builder[sDataSourceKey] = DatabaseBox.Text;
				return builder.ConnectionString;
			}
			set
			{
				builder.ConnectionString = value;
				object dataSource;
				// A string without a DataSource key leaves the box empty; key lookup in
				// DbConnectionStringBuilder ignores case.
				DatabaseBox.Text = builder.TryGetValue(sDataSourceKey, out dataSource) ? (string)dataSource : "";
			}
		}

		private void InitializeComponent()
		{
			this.DatabaseLabel = new System.Windows.Forms.Label();
			this.DatabaseBox = new System.Windows.Forms.TextBox();
			this.BrowseButton = new System.Windows.Forms.Button();
			this.CreateBox = new System.Windows.Forms.CheckBox();
			this.ErrorLabel = new System.Windows.Forms.Label();
			this.OkBtn = new System.Windows.Forms.Button();
			this.CancelBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// DatabaseLabel
			// 
			this.DatabaseLabel.Location = new System.Drawing.Point(12, 12);
			this.DatabaseLabel.Name = "DatabaseLabel";
			this.DatabaseLabel.Size = new System.Drawing.Size(330, 16);
			this.DatabaseLabel.Text = "&Database file:";
			// 
			// DatabaseBox
			// 
			this.DatabaseBox.Location = new System.Drawing.Point(12, 30);
			this.DatabaseBox.Name = "DatabaseBox";
			this.DatabaseBox.Size = new System.Drawing.Size(330, 20);
			this.DatabaseBox.TabIndex = 0;
			// 
			// BrowseButton
			// 
			this.BrowseButton.Location = new System.Drawing.Point(350, 28);
			this.BrowseButton.Name = "BrowseButton";
			this.BrowseButton.Size = new System.Drawing.Size(80, 23);
			this.BrowseButton.TabIndex = 1;
			this.BrowseButton.Text = "&Browse...";
			this.BrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
			// 
			// CreateBox
			// 
			this.CreateBox.Location = new System.Drawing.Point(12, 58);
			this.CreateBox.Name = "CreateBox";
			this.CreateBox.Size = new System.Drawing.Size(330, 20);
			this.CreateBox.TabIndex = 2;
			this.CreateBox.Text = "&Create a new, empty database";
			// 
			// ErrorLabel
			// 
			this.ErrorLabel.ForeColor = System.Drawing.Color.Red;
			this.ErrorLabel.Location = new System.Drawing.Point(12, 84);
			this.ErrorLabel.Name = "ErrorLabel";
			this.ErrorLabel.Size = new System.Drawing.Size(418, 30);
			// 
			// OkBtn
			// 
			this.OkBtn.Location = new System.Drawing.Point(264, 120);
			this.OkBtn.Name = "OkBtn";
			this.OkBtn.Size = new System.Drawing.Size(80, 23);
			this.OkBtn.TabIndex = 3;
			this.OkBtn.Text = "OK";
			this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(350, 120);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(80, 23);
			this.CancelBtn.TabIndex = 4;
			this.CancelBtn.Text = "Cancel";
			// 
			// SelectDatabaseDlg
			// 
			this.AcceptButton = this.OkBtn;
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(442, 155);
			this.Controls.Add(this.DatabaseLabel);
			this.Controls.Add(this.DatabaseBox);
			this.Controls.Add(this.BrowseButton);
			this.Controls.Add(this.CreateBox);
			this.Controls.Add(this.ErrorLabel);
			this.Controls.Add(this.OkBtn);
			this.Controls.Add(this.CancelBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectDatabaseDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select Database";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void BrowseButton_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = sFilter;
			// A name that does not exist yet is accepted, for a database to be created.
			dlg.CheckFileExists = false;
			dlg.FileName = DatabaseBox.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
				DatabaseBox.Text = dlg.FileName;
		}

		private void OkBtn_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The connection is built from the bare path in the box, not from the full
				// connection string.
				if (CreateBox.Checked)
					new TurboDBConnection(DatabaseBox.Text).CreateDatabase();
				// OK has no DialogResult of its own, so the form closes only here. AcceptButton
				// makes Enter run the same check.
				DialogResult = DialogResult.OK;
			}
			catch (Exception x)
			{
				// The dialog stays open so that another name can be tried.
				ErrorLabel.Text = x.Message;
			}
		}
	}
}
