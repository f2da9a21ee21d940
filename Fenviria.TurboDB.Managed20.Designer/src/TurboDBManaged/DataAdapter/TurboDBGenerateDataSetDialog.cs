/*
 * Lets the user pick an existing project dataset or name a new one. On OK it fills that dataset's
 * schema from the adapter and keeps the resulting XML schema for the caller. DataAdapter has to be
 * set before OK is pressed. DataSetName, DataSetXmlSchema and AddToDesigner are meant to be read
 * after the dialog returns OK.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

namespace Fenviria.TurboDBManaged.DataAdapter
{
	/// <summary>
	/// Chooses the dataset, an existing one or a new one, to take the schema of the data adapter's
	/// result, and gives back that schema.
	/// </summary>
	public class TurboDBGenerateDataSetDialog : System.Windows.Forms.Form
	{
		private ArrayList dataSets;
		private TurboDBDataAdapter dataAdapter;
		private string dataSetXmlSchema;

		private System.Windows.Forms.RadioButton ExistingRadio;
		private System.Windows.Forms.ComboBox ExistingBox;
		private System.Windows.Forms.RadioButton NewRadio;
		private System.Windows.Forms.TextBox NewBox;
		private System.Windows.Forms.CheckBox AddBox;
		private System.Windows.Forms.Label ErrorLabel;
		private System.Windows.Forms.Button OkBtn;
		private System.Windows.Forms.Button CancelBtn;

		/// <param name="dataSets">the datasets of the project, each with its schema</param>
		public TurboDBGenerateDataSetDialog(ArrayList dataSets)
		{
			InitializeComponent();
			this.dataSets = dataSets;
			// Every entry must be a DataSet. Combo items follow list order, so SelectedIndex
			// indexes dataSets directly.
			foreach (DataSet dataSet in dataSets)
				ExistingBox.Items.Add(dataSet.DataSetName);
			if (dataSets.Count > 0)
				ExistingBox.SelectedIndex = 0;
			else
			{
				// With no datasets, the new-name option is the only one left.
				ExistingRadio.Enabled = false;
				NewRadio.Checked = true;
			}
		}

		public TurboDBDataAdapter DataAdapter
		{
			get { return dataAdapter; }
			set { dataAdapter = value; }
		}

		public string DataSetName
		{
			// Reads the live controls, so the result reflects the choice at the moment of the
			// call.
			get { return ExistingRadio.Checked ? (string)ExistingBox.SelectedItem : NewBox.Text; }
		}

		/// <summary>
		/// The schema of the chosen dataset with the table of the adapter's result, set when the
		/// dialog closes with OK.
		/// </summary>
		public string DataSetXmlSchema
		{
			get { return dataSetXmlSchema; }
		}

		public bool AddToDesigner
		{
			get { return AddBox.Checked; }
		}

		private void InitializeComponent()
		{
			this.ExistingRadio = new System.Windows.Forms.RadioButton();
			this.ExistingBox = new System.Windows.Forms.ComboBox();
			this.NewRadio = new System.Windows.Forms.RadioButton();
			this.NewBox = new System.Windows.Forms.TextBox();
			this.AddBox = new System.Windows.Forms.CheckBox();
			this.ErrorLabel = new System.Windows.Forms.Label();
			this.OkBtn = new System.Windows.Forms.Button();
			this.CancelBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// ExistingRadio
			// 
			this.ExistingRadio.Checked = true;
			this.ExistingRadio.Location = new System.Drawing.Point(12, 12);
			this.ExistingRadio.Name = "ExistingRadio";
			this.ExistingRadio.Size = new System.Drawing.Size(86, 20);
			this.ExistingRadio.TabIndex = 0;
			this.ExistingRadio.TabStop = true;
			this.ExistingRadio.Text = "&Existing:";
			// 
			// ExistingBox
			// 
			this.ExistingBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ExistingBox.Location = new System.Drawing.Point(100, 12);
			this.ExistingBox.Name = "ExistingBox";
			this.ExistingBox.Size = new System.Drawing.Size(330, 21);
			this.ExistingBox.TabIndex = 1;
			// 
			// NewRadio
			// 
			this.NewRadio.Location = new System.Drawing.Point(12, 42);
			this.NewRadio.Name = "NewRadio";
			this.NewRadio.Size = new System.Drawing.Size(86, 20);
			this.NewRadio.TabIndex = 2;
			this.NewRadio.Text = "&New:";
			// 
			// NewBox
			// 
			this.NewBox.Location = new System.Drawing.Point(100, 42);
			this.NewBox.Name = "NewBox";
			this.NewBox.Size = new System.Drawing.Size(330, 20);
			this.NewBox.TabIndex = 3;
			this.NewBox.Text = "DataSet1";
			// 
			// AddBox
			// 
			this.AddBox.Checked = true;
			this.AddBox.Location = new System.Drawing.Point(12, 74);
			this.AddBox.Name = "AddBox";
			this.AddBox.Size = new System.Drawing.Size(418, 20);
			this.AddBox.TabIndex = 4;
			this.AddBox.Text = "&Add this dataset to the designer";
			// 
			// ErrorLabel
			// 
			this.ErrorLabel.ForeColor = System.Drawing.Color.Red;
			this.ErrorLabel.Location = new System.Drawing.Point(12, 100);
			this.ErrorLabel.Name = "ErrorLabel";
			this.ErrorLabel.Size = new System.Drawing.Size(418, 44);
			// 
			// OkBtn
			// 
			this.OkBtn.Location = new System.Drawing.Point(264, 150);
			this.OkBtn.Name = "OkBtn";
			this.OkBtn.Size = new System.Drawing.Size(80, 23);
			this.OkBtn.TabIndex = 5;
			this.OkBtn.Text = "OK";
			this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(350, 150);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(80, 23);
			this.CancelBtn.TabIndex = 6;
			this.CancelBtn.Text = "Cancel";
			// 
			// TurboDBGenerateDataSetDialog
			// 
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(442, 185);
			this.Controls.Add(this.ExistingRadio);
			this.Controls.Add(this.ExistingBox);
			this.Controls.Add(this.NewRadio);
			this.Controls.Add(this.NewBox);
			this.Controls.Add(this.AddBox);
			this.Controls.Add(this.ErrorLabel);
			this.Controls.Add(this.OkBtn);
			this.Controls.Add(this.CancelBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TurboDBGenerateDataSetDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Generate Dataset";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void OkBtn_Click(object sender, System.EventArgs e)
		{
			try
			{
				// An existing dataset keeps its tables; the adapter's table is merged into a copy.
				DataSet dataSet = ExistingRadio.Checked ? ((DataSet)dataSets[ExistingBox.SelectedIndex]).Clone() : new DataSet();
				dataSet.DataSetName = DataSetName;
				// Mapped applies the adapter's table mappings. The select command runs to read the
				// schema, so connection and SQL errors end up in ErrorLabel.
				dataAdapter.FillSchema(dataSet, SchemaType.Mapped);
				// Stored only on success; after a failure, any value from an earlier attempt
				// remains.
				dataSetXmlSchema = dataSet.GetXmlSchema();
				DialogResult = DialogResult.OK;
			}
			catch (Exception x)
			{
				ErrorLabel.Text = x.Message;
			}
		}
	}
}
