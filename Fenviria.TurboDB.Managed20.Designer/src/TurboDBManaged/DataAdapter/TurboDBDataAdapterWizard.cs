/*
 * Designer form that edits a data adapter in place. The constructor lists the design host's
 * TurboDBConnection components and preselects the one the current select command uses. OK builds a
 * new select command from the chosen connection and text. When generation is ticked, a separate
 * builder derives the insert, update and delete commands from it; otherwise those three are
 * cleared. Any exception keeps the form open and shows its message.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data.Common;
using System.Windows.Forms;

namespace Fenviria.TurboDBManaged.DataAdapter
{
	/// <summary>
	/// Sets a data adapter's connection and SELECT command, and its INSERT, UPDATE and DELETE
	/// commands as TurboDBCommandBuilder builds them from the SELECT command.
	/// </summary>
	public class TurboDBDataAdapterWizard : System.Windows.Forms.Form
	{
		private TurboDBDataAdapter adapter;
		// The connections on the design surface, in the order of ConnectionBox's items.
		private ArrayList connections = new ArrayList();

		private System.Windows.Forms.Label ConnectionLabel;
		private System.Windows.Forms.ComboBox ConnectionBox;
		private System.Windows.Forms.Label SelectLabel;
		private System.Windows.Forms.TextBox SelectBox;
		private System.Windows.Forms.CheckBox GenerateBox;
		private System.Windows.Forms.Label ErrorLabel;
		private System.Windows.Forms.Button OkBtn;
		private System.Windows.Forms.Button CancelBtn;

		public TurboDBDataAdapterWizard(IDesignerHost host, TurboDBDataAdapter adapter)
		{
			InitializeComponent();
			this.adapter = adapter;
			// Without a host, the list stays empty and no connection can be chosen.
			if (host != null)
			{
				foreach (IComponent component in host.Container.Components)
				{
					if (component is TurboDBConnection)
					{
						connections.Add(component);
						ConnectionBox.Items.Add(component.Site.Name);
					}
				}
			}
			DbCommand select = adapter.SelectCommand;
			if (select != null)
			{
				SelectBox.Text = select.CommandText;
				// IndexOf returns -1 when the command's connection is not one of the listed
				// components, which leaves the combo box with no selection.
				ConnectionBox.SelectedIndex = connections.IndexOf(select.Connection);
			}
			else if (connections.Count > 0)
				ConnectionBox.SelectedIndex = 0;
		}

		private void InitializeComponent()
		{
			this.ConnectionLabel = new System.Windows.Forms.Label();
			this.ConnectionBox = new System.Windows.Forms.ComboBox();
			this.SelectLabel = new System.Windows.Forms.Label();
			this.SelectBox = new System.Windows.Forms.TextBox();
			this.GenerateBox = new System.Windows.Forms.CheckBox();
			this.ErrorLabel = new System.Windows.Forms.Label();
			this.OkBtn = new System.Windows.Forms.Button();
			this.CancelBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// ConnectionLabel
			// 
			this.ConnectionLabel.Location = new System.Drawing.Point(12, 14);
			this.ConnectionLabel.Name = "ConnectionLabel";
			this.ConnectionLabel.Size = new System.Drawing.Size(86, 16);
			this.ConnectionLabel.Text = "&Connection:";
			// 
			// ConnectionBox
			// 
			this.ConnectionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ConnectionBox.Location = new System.Drawing.Point(100, 10);
			this.ConnectionBox.Name = "ConnectionBox";
			this.ConnectionBox.Size = new System.Drawing.Size(330, 21);
			this.ConnectionBox.TabIndex = 0;
			// 
			// SelectLabel
			// 
			this.SelectLabel.Location = new System.Drawing.Point(12, 42);
			this.SelectLabel.Name = "SelectLabel";
			this.SelectLabel.Size = new System.Drawing.Size(418, 16);
			this.SelectLabel.Text = "&SELECT statement:";
			// 
			// SelectBox
			// 
			this.SelectBox.AcceptsReturn = true;
			this.SelectBox.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
			this.SelectBox.Location = new System.Drawing.Point(12, 60);
			this.SelectBox.Multiline = true;
			this.SelectBox.Name = "SelectBox";
			this.SelectBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.SelectBox.Size = new System.Drawing.Size(418, 120);
			this.SelectBox.TabIndex = 1;
			// 
			// GenerateBox
			// 
			this.GenerateBox.Checked = true;
			this.GenerateBox.Location = new System.Drawing.Point(12, 186);
			this.GenerateBox.Name = "GenerateBox";
			this.GenerateBox.Size = new System.Drawing.Size(418, 20);
			this.GenerateBox.TabIndex = 2;
			this.GenerateBox.Text = "&Generate INSERT, UPDATE and DELETE commands";
			// 
			// ErrorLabel
			// 
			this.ErrorLabel.ForeColor = System.Drawing.Color.Red;
			this.ErrorLabel.Location = new System.Drawing.Point(12, 210);
			this.ErrorLabel.Name = "ErrorLabel";
			this.ErrorLabel.Size = new System.Drawing.Size(418, 44);
			// 
			// OkBtn
			// 
			this.OkBtn.Location = new System.Drawing.Point(264, 260);
			this.OkBtn.Name = "OkBtn";
			this.OkBtn.Size = new System.Drawing.Size(80, 23);
			this.OkBtn.TabIndex = 3;
			this.OkBtn.Text = "OK";
			this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(350, 260);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(80, 23);
			this.CancelBtn.TabIndex = 4;
			this.CancelBtn.Text = "Cancel";
			// 
			// TurboDBDataAdapterWizard
			// 
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(442, 295);
			this.Controls.Add(this.ConnectionLabel);
			this.Controls.Add(this.ConnectionBox);
			this.Controls.Add(this.SelectLabel);
			this.Controls.Add(this.SelectBox);
			this.Controls.Add(this.GenerateBox);
			this.Controls.Add(this.ErrorLabel);
			this.Controls.Add(this.OkBtn);
			this.Controls.Add(this.CancelBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TurboDBDataAdapterWizard";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Configure Data Adapter";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void OkBtn_Click(object sender, System.EventArgs e)
		{
			try
			{
				// With nothing selected, the select command gets a null connection.
				TurboDBConnection connection = ConnectionBox.SelectedIndex < 0 ? null : (TurboDBConnection)connections[ConnectionBox.SelectedIndex];
				TurboDBCommand select = new TurboDBCommand(SelectBox.Text, connection);
				DbCommand insert = null, update = null, delete = null;
				if (GenerateBox.Checked)
				{
					// The builder gets an adapter of its own, so that it stays attached to none of the
					// designed components.
					TurboDBCommandBuilder builder = new TurboDBCommandBuilder(new TurboDBDataAdapter(select));
					// These calls read the result schema by running the select command, so a bad
					// statement or missing connection throws here. Update and delete also need key
					// columns in that schema.
					insert = builder.GetInsertCommand();
					update = builder.GetUpdateCommand();
					delete = builder.GetDeleteCommand();
				}
				// The adapter is changed only when every command could be built.
				adapter.SelectCommand = select;
				// With generation unticked these become null, dropping any commands the adapter
				// had.
				adapter.InsertCommand = insert;
				adapter.UpdateCommand = update;
				adapter.DeleteCommand = delete;
				DialogResult = DialogResult.OK;
			}
			catch (Exception x)
			{
				ErrorLabel.Text = x.Message;
			}
		}
	}
}
