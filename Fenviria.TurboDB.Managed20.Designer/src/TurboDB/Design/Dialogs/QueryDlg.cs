/*
 * Modal form with a multiline monospace box for a statement. Callers set Query, show the form, and
 * read Query back after OK. The OK button's DialogResult closes the form without a handler.
 */
using System;
using System.Windows.Forms;

namespace FenviRia.TurboDB.Design.Dialogs
{
	/// <summary>
	/// Edits the text of an SQL statement (or, for CommandType.TableDirect, a table name).
	/// </summary>
	public class QueryDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label QueryLabel;
		private System.Windows.Forms.TextBox QueryBox;
		private System.Windows.Forms.Button OkBtn;
		private System.Windows.Forms.Button CancelBtn;

		public QueryDlg()
		{
			InitializeComponent();
		}

		public string Query
		{
			get { return QueryBox.Text; }
			set { QueryBox.Text = value; }
		}

		private void InitializeComponent()
		{
			this.QueryLabel = new System.Windows.Forms.Label();
			this.QueryBox = new System.Windows.Forms.TextBox();
			this.OkBtn = new System.Windows.Forms.Button();
			this.CancelBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// QueryLabel
			// 
			this.QueryLabel.Location = new System.Drawing.Point(12, 12);
			this.QueryLabel.Name = "QueryLabel";
			this.QueryLabel.Size = new System.Drawing.Size(418, 16);
			this.QueryLabel.Text = "&SQL statement:";
			// 
			// QueryBox
			// 
			this.QueryBox.AcceptsReturn = true;
			this.QueryBox.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
			this.QueryBox.Location = new System.Drawing.Point(12, 30);
			this.QueryBox.Multiline = true;
			this.QueryBox.Name = "QueryBox";
			this.QueryBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.QueryBox.Size = new System.Drawing.Size(418, 160);
			this.QueryBox.TabIndex = 0;
			// 
			// OkBtn
			// 
			this.OkBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OkBtn.Location = new System.Drawing.Point(264, 200);
			this.OkBtn.Name = "OkBtn";
			this.OkBtn.Size = new System.Drawing.Size(80, 23);
			this.OkBtn.TabIndex = 1;
			this.OkBtn.Text = "OK";
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(350, 200);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(80, 23);
			this.CancelBtn.TabIndex = 2;
			this.CancelBtn.Text = "Cancel";
			// 
			// QueryDlg
			// 
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(442, 235);
			this.Controls.Add(this.QueryLabel);
			this.Controls.Add(this.QueryBox);
			this.Controls.Add(this.OkBtn);
			this.Controls.Add(this.CancelBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "QueryDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Query";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
