/*
 * Edits TurboDB connection settings for a Visual Studio data connection dialog: the database path,
 * the read-only and exclusive flags, the password and whether it is saved. LoadProperties copies
 * the stored values into the controls while _loading is set, and afterwards each edit goes through
 * SetProperty, which writes back the one key for the control that changed. Browse fills the path
 * from an existing file. Create makes a new database through a temporary TurboDBConnection, using
 * the chosen encryption and password, and then points the path box at it. The encryption list is
 * filled on Load and is read only when creating.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Data;
using Fenviria.TurboDBManaged;
using System.Data.Common;

namespace Fenviria.TurboDBManaged.Ddex
{
    /// <summary>
    /// Its state lives in the inherited ConnectionProperties under the string keys "DataSource",
    /// "ReadOnly", "Exclusive", "Persist Security Info" and "Password".
    /// </summary>
    internal class TurboDBConnectionUIControl : DataConnectionUIControl
    {

        #region Private Fields

        /// <summary>
        /// While the data in the page is loading we don't want to cause messages
        /// to be posted back to the parent object.
        /// </summary>
        private bool _loading = false;
        #endregion


        #region Designer
        private IContainer components;
        private Label databaseLocationLbl;
        private TextBox databaseLocationTextBox;
        private GroupBox loginDetailsGroupBox;
        private TableLayoutPanel loginTableLayoutPanel;
        private CheckBox readOnlyCheckBox;
        private CheckBox exclusiveCheckBox;
        private Button dsBrowseBtn;
        private OpenFileDialog openFileDialog;
        private ToolTip toolTip;
        private SaveFileDialog dbSaveFileDialog;
        private Button dsCreateBtn;
        private GroupBox securityGroupBox;
        private Label EncTypeLabel;
        /// <summary>
        /// It is a DropDownList, so the user can pick only the entries added in Load, and
        /// SelectedIndex indexes the four-element array in dsCreateBtn_Click.
        /// </summary>
        private ComboBox encryptionMethodCombobox;
        private CheckBox displayCharsBox;
        private TextBox passwordTextBox;
        private Label PasswordLabel;
        /// <summary>
        /// Backs the "Persist Security Info" key rather than "Password".
        /// </summary>
        private CheckBox includePasswordCheckBox;
        public TurboDBConnectionUIControl()
        {

            try
            {
                // Creates every control field and wires the handlers, so all other members depend
                // on this call.
                InitializeComponent();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region DataConnectionUIControl Members
        public override void LoadProperties()
        {
            // Raised while the controls are filled, so the TextChanged and CheckedChanged events
            // they fire are not written back into ConnectionProperties by SetProperty.
            _loading = true;

            try
            {
                // Assigning Text raises TextChanged, but SetProperty ignores it because _loading
                // is set.
                databaseLocationTextBox.Text =
                    (string)ConnectionProperties["DataSource"];

                // Convert.ToBoolean gives false for a missing (null) value, but throws for any
                // text other than "True" or "False" in any casing.
                readOnlyCheckBox.Checked =
                    Convert.ToBoolean((string)ConnectionProperties["ReadOnly"]);

                exclusiveCheckBox.Checked =
                    Convert.ToBoolean((string)ConnectionProperties["Exclusive"]);

                includePasswordCheckBox.Checked =
                    Convert.ToBoolean((string)ConnectionProperties["Persist Security Info"]);

                // A missing Password leaves the box empty, and the check below then keeps the
                // earlier checkbox value.
                passwordTextBox.Text = (string)ConnectionProperties["Password"];

                // A stored non-empty password always ticks "Save my password", even when Persist
                // Security Info was false or missing.
                if (!string.IsNullOrEmpty(passwordTextBox.Text))
                {
                    includePasswordCheckBox.Checked = true;
                }


            }
            finally
            {
                // In finally, so a failed load cannot leave SetProperty switched off for good.
                _loading = false;
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Shared handler for every editable control; the sender picks the key. Flags are stored as
        /// "True"/"False", the form LoadProperties parses back.
        /// </summary>
        private void SetProperty(object sender, EventArgs e)
        {
            if (!_loading)
            {
                // Each sender matches at most one branch. Text is trimmed, so " C:\db.tdbd " is
                // stored as "C:\db.tdbd". Convert.ToString(true) gives "True".
                if (sender == databaseLocationTextBox)
                    ConnectionProperties["DataSource"] = databaseLocationTextBox.Text.Trim();

                if (sender == passwordTextBox)
                    ConnectionProperties["Password"] = passwordTextBox.Text.Trim();

                if (sender == readOnlyCheckBox)
                    ConnectionProperties["ReadOnly"] = Convert.ToString(readOnlyCheckBox.Checked);

                if (sender == exclusiveCheckBox)
                    ConnectionProperties["Exclusive"] = Convert.ToString(exclusiveCheckBox.Checked);

                if (sender == includePasswordCheckBox)
                    ConnectionProperties["Persist Security Info"] = Convert.ToString(includePasswordCheckBox.Checked);

            }
        }
        /// <summary>
        /// Assigning the trimmed text raises TextChanged, so the trimmed path also reaches
        /// DataSource.
        /// </summary>
        private void TrimControlText(object sender, EventArgs e)
        {
            // Wired only to the Leave event of databaseLocationTextBox, so the cast gets that text
            // box.
            Control c = sender as Control;
            c.Text = c.Text.Trim();
        }

        private void dsBrowseBtn_Click(object sender, EventArgs e)
        {
            // Cancelling leaves the path and DataSource unchanged.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                databaseLocationTextBox.Text = openFileDialog.FileName;
        }
        //errors are often wrapped in nested exceptions. This extracts each error message from the list.
        private string BuildMessage(Exception exc)
        {

            // Starts with the outermost message, so the most general error comes first.
            StringBuilder msg = new StringBuilder(exc.Message);

            // Walks the whole inner chain, one message per line: outer "A" over inner "B" gives
            // "A\r\nB".
            while (exc.InnerException != null)
            {
                msg.Append("\r\n");
                msg.Append(exc.InnerException.Message);
                // Moves down one level so the loop ends at the innermost exception.
                exc = exc.InnerException;

            }

            return msg.ToString();

        }

        private void dsCreateBtn_Click(object sender, EventArgs e)
        {
            // Nothing happens when the dialog is cancelled.
            if (dbSaveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The using block disposes the connection even when CreateDatabase throws, and
                    // the connection is not kept afterwards.
                    using (TurboDBConnection tempcon = new TurboDBConnection())
                    {//needs a connection to create a database
                        tempcon.SetDataSource(dbSaveFileDialog.FileName);
                        // The entries of encryptionMethodCombobox, in the order Load adds them.
                        tempcon.EncryptionType = new[] { EncryptionType.None, EncryptionType.Simple, EncryptionType.Fast, EncryptionType.AES }[encryptionMethodCombobox.SelectedIndex];
                        // Trimmed in the same way SetProperty stores Password, so the saved
                        // password matches the one the database was created with.
                        tempcon.SetPassword(passwordTextBox.Text.Trim());
                        // Passes the zero value of TurboDBDatabaseType.
                        tempcon.CreateDatabase(default(TurboDBDatabaseType));
                    }

                    System.Windows.Forms.MessageBox.Show(
                        string.Format("Database \"{0}\" successfully created", dbSaveFileDialog.FileName),
                        "New database", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Set only after creation succeeded, so a failed create leaves DataSource
                    // unchanged; the TextChanged this raises stores the new path.
                    databaseLocationTextBox.Text = dbSaveFileDialog.FileName;


                }
                catch (Exception _exc)
                {
                    // Any failure is only reported, so the dialog stays open with its earlier
                    // settings.
                    System.Windows.Forms.MessageBox.Show(BuildMessage(_exc), "Error creating Database",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        private void TurboDBConnectionUIControl_Load(object sender, EventArgs e)
        {
            // Cleared first, so each Load rebuilds the list instead of adding duplicate entries.
            encryptionMethodCombobox.Items.Clear();
            // This order must match the EncryptionType array in dsCreateBtn_Click, where index 3
            // selects AES.
            encryptionMethodCombobox.Items.Add("None");
            encryptionMethodCombobox.Items.Add("Simple");
            encryptionMethodCombobox.Items.Add("Fast");
            encryptionMethodCombobox.Items.Add("AES/Rijndael");
            // Index 0 is "None", so creation defaults to no encryption.
            encryptionMethodCombobox.SelectedIndex = 0;
            // Brings the password masking in line with the starting state of the checkbox; the
            // handler ignores its arguments, so nulls are fine.
            displayCharsBox_CheckedChanged(null, null);
        }

        private void displayCharsBox_CheckedChanged(object sender, EventArgs e)
        {
            // Checked shows the password as plain text, and unchecked masks it.
            passwordTextBox.UseSystemPasswordChar = !displayCharsBox.Checked;
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// components holds toolTip, and base.Dispose releases the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);


        }


        /// <summary>
        /// Wiring set up here: text and checkbox changes call SetProperty, leaving the path box
        /// calls TrimControlText, the two buttons open the file dialogs, and Load fills the
        /// encryption list.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.databaseLocationLbl = new System.Windows.Forms.Label();
            this.databaseLocationTextBox = new System.Windows.Forms.TextBox();
            this.loginDetailsGroupBox = new System.Windows.Forms.GroupBox();
            this.loginTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.readOnlyCheckBox = new System.Windows.Forms.CheckBox();
            this.exclusiveCheckBox = new System.Windows.Forms.CheckBox();
            this.dsBrowseBtn = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.dbSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.dsCreateBtn = new System.Windows.Forms.Button();
            this.securityGroupBox = new System.Windows.Forms.GroupBox();
            this.includePasswordCheckBox = new System.Windows.Forms.CheckBox();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.EncTypeLabel = new System.Windows.Forms.Label();
            this.encryptionMethodCombobox = new System.Windows.Forms.ComboBox();
            this.displayCharsBox = new System.Windows.Forms.CheckBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.loginDetailsGroupBox.SuspendLayout();
            this.loginTableLayoutPanel.SuspendLayout();
            this.securityGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // databaseLocationLbl
            // 
            this.databaseLocationLbl.AutoSize = true;
            this.databaseLocationLbl.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.databaseLocationLbl.Location = new System.Drawing.Point(0, 0);
            this.databaseLocationLbl.Margin = new System.Windows.Forms.Padding(0);
            this.databaseLocationLbl.Name = "databaseLocationLbl";
            this.databaseLocationLbl.Size = new System.Drawing.Size(100, 13);
            this.databaseLocationLbl.TabIndex = 0;
            this.databaseLocationLbl.Text = "Database Location:";
            // 
            // databaseLocationTextBox
            // 
            this.databaseLocationTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.databaseLocationTextBox.Location = new System.Drawing.Point(0, 16);
            this.databaseLocationTextBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.databaseLocationTextBox.Name = "databaseLocationTextBox";
            this.databaseLocationTextBox.Size = new System.Drawing.Size(337, 20);
            this.databaseLocationTextBox.TabIndex = 1;
            this.databaseLocationTextBox.TextChanged += new System.EventHandler(this.SetProperty);
            this.databaseLocationTextBox.Leave += new System.EventHandler(this.TrimControlText);
            // 
            // loginDetailsGroupBox
            // 
            this.loginDetailsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.loginDetailsGroupBox.Controls.Add(this.loginTableLayoutPanel);
            this.loginDetailsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.loginDetailsGroupBox.Location = new System.Drawing.Point(0, 67);
            this.loginDetailsGroupBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.loginDetailsGroupBox.Name = "loginDetailsGroupBox";
            this.loginDetailsGroupBox.Size = new System.Drawing.Size(337, 43);
            this.loginDetailsGroupBox.TabIndex = 2;
            this.loginDetailsGroupBox.TabStop = false;
            this.loginDetailsGroupBox.Text = "Opening Mode";
            // 
            // loginTableLayoutPanel
            // 
            this.loginTableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.loginTableLayoutPanel.AutoSize = true;
            this.loginTableLayoutPanel.ColumnCount = 2;
            this.loginTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.loginTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.loginTableLayoutPanel.Controls.Add(this.readOnlyCheckBox, 0, 2);
            this.loginTableLayoutPanel.Controls.Add(this.exclusiveCheckBox, 1, 2);
            this.loginTableLayoutPanel.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.loginTableLayoutPanel.Location = new System.Drawing.Point(7, 16);
            this.loginTableLayoutPanel.Margin = new System.Windows.Forms.Padding(27, 0, 9, 9);
            this.loginTableLayoutPanel.Name = "loginTableLayoutPanel";
            this.loginTableLayoutPanel.RowCount = 3;
            this.loginTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.loginTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.loginTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.loginTableLayoutPanel.Size = new System.Drawing.Size(324, 22);
            this.loginTableLayoutPanel.TabIndex = 2;
            // 
            // readOnlyCheckBox
            // 
            this.readOnlyCheckBox.AutoSize = true;
            this.readOnlyCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.readOnlyCheckBox.Location = new System.Drawing.Point(3, 3);
            this.readOnlyCheckBox.Name = "readOnlyCheckBox";
            this.readOnlyCheckBox.Size = new System.Drawing.Size(82, 16);
            this.readOnlyCheckBox.TabIndex = 5;
            this.readOnlyCheckBox.Text = "Read Only";
            this.readOnlyCheckBox.UseVisualStyleBackColor = true;
            this.readOnlyCheckBox.CheckedChanged += new System.EventHandler(this.SetProperty);
            this.readOnlyCheckBox.TextChanged += new System.EventHandler(this.SetProperty);
            // 
            // exclusiveCheckBox
            // 
            this.exclusiveCheckBox.AutoSize = true;
            this.exclusiveCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.exclusiveCheckBox.Location = new System.Drawing.Point(91, 3);
            this.exclusiveCheckBox.Name = "exclusiveCheckBox";
            this.exclusiveCheckBox.Size = new System.Drawing.Size(77, 16);
            this.exclusiveCheckBox.TabIndex = 6;
            this.exclusiveCheckBox.Text = "Exclusive";
            this.exclusiveCheckBox.UseVisualStyleBackColor = true;
            this.exclusiveCheckBox.CheckedChanged += new System.EventHandler(this.SetProperty);
            this.exclusiveCheckBox.TextChanged += new System.EventHandler(this.SetProperty);
            // 
            // dsBrowseBtn
            // 
            this.dsBrowseBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.dsBrowseBtn.Location = new System.Drawing.Point(248, 39);
            this.dsBrowseBtn.Name = "dsBrowseBtn";
            this.dsBrowseBtn.Size = new System.Drawing.Size(89, 22);
            this.dsBrowseBtn.TabIndex = 3;
            this.dsBrowseBtn.Text = "Browse ...";
            this.dsBrowseBtn.UseVisualStyleBackColor = true;
            this.dsBrowseBtn.Click += new System.EventHandler(this.dsBrowseBtn_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.DefaultExt = "*.tdbd";
            this.openFileDialog.Filter = "TurboDB Database Files|*.tdbd|TurboDB Table Files|*.dat|TurboDB Files|*.tdbd;*.da" +
                "t;*.rel";
            this.openFileDialog.Title = "Select a TurboDB Database File";
            // 
            // dbSaveFileDialog
            // 
            this.dbSaveFileDialog.DefaultExt = "*.tdbd";
            this.dbSaveFileDialog.Filter = "TurboDB Database Files|*.tdbd";
            this.dbSaveFileDialog.RestoreDirectory = true;
            this.dbSaveFileDialog.Title = "Create a new TurboDB database";
            // 
            // dsCreateBtn
            // 
            this.dsCreateBtn.Location = new System.Drawing.Point(75, 39);
            this.dsCreateBtn.Name = "dsCreateBtn";
            this.dsCreateBtn.Size = new System.Drawing.Size(130, 22);
            this.dsCreateBtn.TabIndex = 4;
            this.dsCreateBtn.Text = "Create new database ...";
            this.dsCreateBtn.UseVisualStyleBackColor = true;
            this.dsCreateBtn.Click += new System.EventHandler(this.dsCreateBtn_Click);
            // 
            // securityGroupBox
            // 
            this.securityGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right))));
            this.securityGroupBox.Controls.Add(this.includePasswordCheckBox);
            this.securityGroupBox.Controls.Add(this.PasswordLabel);
            this.securityGroupBox.Controls.Add(this.EncTypeLabel);
            this.securityGroupBox.Controls.Add(this.encryptionMethodCombobox);
            this.securityGroupBox.Controls.Add(this.displayCharsBox);
            this.securityGroupBox.Controls.Add(this.passwordTextBox);
            this.securityGroupBox.Location = new System.Drawing.Point(0, 116);
            this.securityGroupBox.Name = "securityGroupBox";
            this.securityGroupBox.Size = new System.Drawing.Size(337, 137);
            this.securityGroupBox.TabIndex = 5;
            this.securityGroupBox.TabStop = false;
            this.securityGroupBox.Text = "Security";
            // 
            // includePasswordCheckBox
            // 
            this.includePasswordCheckBox.AutoSize = true;
            this.includePasswordCheckBox.Location = new System.Drawing.Point(6, 104);
            this.includePasswordCheckBox.Name = "includePasswordCheckBox";
            this.includePasswordCheckBox.Size = new System.Drawing.Size(115, 17);
            this.includePasswordCheckBox.TabIndex = 5;
            this.includePasswordCheckBox.Text = "Save my password";
            this.includePasswordCheckBox.UseVisualStyleBackColor = true;
            this.includePasswordCheckBox.CheckedChanged += new System.EventHandler(this.SetProperty);
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(6, 62);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new System.Drawing.Size(53, 13);
            this.PasswordLabel.TabIndex = 4;
            this.PasswordLabel.Text = "Password";
            // 
            // EncTypeLabel
            // 
            this.EncTypeLabel.AutoSize = true;
            this.EncTypeLabel.Location = new System.Drawing.Point(3, 16);
            this.EncTypeLabel.Name = "EncTypeLabel";
            this.EncTypeLabel.Size = new System.Drawing.Size(242, 13);
            this.EncTypeLabel.TabIndex = 3;
            this.EncTypeLabel.Text = "Encryption Type (when creating  a new database)";
            // 
            // encryptionMethodCombobox
            // 
            this.encryptionMethodCombobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.encryptionMethodCombobox.FormattingEnabled = true;
            this.encryptionMethodCombobox.Location = new System.Drawing.Point(7, 32);
            this.encryptionMethodCombobox.Name = "encryptionMethodCombobox";
            this.encryptionMethodCombobox.Size = new System.Drawing.Size(195, 21);
            this.encryptionMethodCombobox.TabIndex = 2;
            // 
            // displayCharsBox
            // 
            this.displayCharsBox.AutoSize = true;
            this.displayCharsBox.Location = new System.Drawing.Point(207, 81);
            this.displayCharsBox.Name = "displayCharsBox";
            this.displayCharsBox.Size = new System.Drawing.Size(106, 17);
            this.displayCharsBox.TabIndex = 1;
            this.displayCharsBox.Text = "display password";
            this.displayCharsBox.UseVisualStyleBackColor = true;
            this.displayCharsBox.CheckedChanged += new System.EventHandler(this.displayCharsBox_CheckedChanged);
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(6, 78);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Size = new System.Drawing.Size(195, 20);
            this.passwordTextBox.TabIndex = 0;
            this.passwordTextBox.TextChanged += new System.EventHandler(this.SetProperty);
            // 
            // TurboDBConnectionUIControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.securityGroupBox);
            this.Controls.Add(this.dsCreateBtn);
            this.Controls.Add(this.dsBrowseBtn);
            this.Controls.Add(this.loginDetailsGroupBox);
            this.Controls.Add(this.databaseLocationTextBox);
            this.Controls.Add(this.databaseLocationLbl);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "TurboDBConnectionUIControl";
            this.Size = new System.Drawing.Size(337, 263);
            this.Load += new System.EventHandler(this.TurboDBConnectionUIControl_Load);
            this.loginDetailsGroupBox.ResumeLayout(false);
            this.loginDetailsGroupBox.PerformLayout();
            this.loginTableLayoutPanel.ResumeLayout(false);
            this.loginTableLayoutPanel.PerformLayout();
            this.securityGroupBox.ResumeLayout(false);
            this.securityGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion


    }
}
