/*
 * Read-only grid preview of an adapter's result. The rows are fetched once in OnLoad, after the
 * base load runs. Any failure is shown in the red label and leaves the grid empty. DataAdapter
 * must be set before the form is shown.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace Fenviria.TurboDBManaged.DataAdapter
{
	/// <summary>
	/// Fills a table through the data adapter when it opens and shows the rows.
	/// </summary>
	public class TurboDBPreviewDataDialog : System.Windows.Forms.Form
	{
		private TurboDBDataAdapter dataAdapter;

		private System.Windows.Forms.DataGridView DataGrid;
		private System.Windows.Forms.Label ErrorLabel;
		private System.Windows.Forms.Button CloseBtn;

		public TurboDBPreviewDataDialog()
		{
			InitializeComponent();
		}

		public TurboDBDataAdapter DataAdapter
		{
			get { return dataAdapter; }
			set { dataAdapter = value; }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				DataTable table = new DataTable();
				// Fill runs the select command into a fresh table, so no rows carry over from
				// elsewhere.
				dataAdapter.Fill(table);
				DataGrid.DataSource = table;
			}
			catch (Exception x)
			{
				ErrorLabel.Text = x.Message;
			}
		}

		private void InitializeComponent()
		{
			this.DataGrid = new System.Windows.Forms.DataGridView();
			this.ErrorLabel = new System.Windows.Forms.Label();
			this.CloseBtn = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.DataGrid)).BeginInit();
			this.SuspendLayout();
			// 
			// DataGrid
			// 
			this.DataGrid.AllowUserToAddRows = false;
			this.DataGrid.Location = new System.Drawing.Point(12, 12);
			this.DataGrid.Name = "DataGrid";
			this.DataGrid.ReadOnly = true;
			this.DataGrid.Size = new System.Drawing.Size(518, 260);
			this.DataGrid.TabIndex = 0;
			// 
			// ErrorLabel
			// 
			this.ErrorLabel.ForeColor = System.Drawing.Color.Red;
			this.ErrorLabel.Location = new System.Drawing.Point(12, 278);
			this.ErrorLabel.Name = "ErrorLabel";
			this.ErrorLabel.Size = new System.Drawing.Size(430, 44);
			// 
			// CloseBtn
			// 
			this.CloseBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CloseBtn.Location = new System.Drawing.Point(450, 290);
			this.CloseBtn.Name = "CloseBtn";
			this.CloseBtn.Size = new System.Drawing.Size(80, 23);
			this.CloseBtn.TabIndex = 1;
			this.CloseBtn.Text = "&Close";
			// 
			// TurboDBPreviewDataDialog
			// 
			this.CancelButton = this.CloseBtn;
			this.ClientSize = new System.Drawing.Size(542, 325);
			this.Controls.Add(this.DataGrid);
			this.Controls.Add(this.ErrorLabel);
			this.Controls.Add(this.CloseBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TurboDBPreviewDataDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Preview Data";
			((System.ComponentModel.ISupportInitialize)(this.DataGrid)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
