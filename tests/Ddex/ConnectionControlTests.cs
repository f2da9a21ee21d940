/*
 * Shows the provider's connection page inside a real form, drives its child controls by name, and
 * checks what it writes back. Show must run first, because it loads the given properties into the
 * page before any box is read or changed. The round-trip test then hands the edited properties to
 * a TurboDBConnection to see how the provider parses them. The create test clicks the create
 * button while AnswerDialogs fills in the file dialog and closes the message box that the click
 * opens.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Fenviria.TurboDBManaged;
using Microsoft.VisualStudio.Data;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in's connection page in a form, as the host's connection dialog shows it (run under xvfb-run).</summary>
    public class ConnectionControlTests
    {
        private static DataConnectionUIControl Show(Form form, DataConnectionProperties properties)
        {
            DataConnectionUIControl control = (DataConnectionUIControl)DdexTests.Create("TurboDBConnectionUIControl");
            control.Initialize(properties);
            control.LoadProperties();
            form.Controls.Add(control);
            form.Show();
            return control;
        }

        /// <summary>
        /// Searches nested controls too and takes the first match. An unknown name fails on the [0]
        /// index, and a control of another type fails on the cast.
        /// </summary>
        private static T Find<T>(Control control, string name) where T : Control
        {
            return (T)control.Controls.Find(name, true)[0];
        }

        [Fact]
        public void PropertiesRoundTripThroughTheControlIntoAConnection()
        {
            DataConnectionProperties properties = new DataConnectionProperties();
            // The quoted data source keeps its leading space when loaded. ReadOnly and Password
            // set the two boxes that the asserts below expect to be checked.
            properties.Parse("DataSource=\" /old/a.tdbd\";ReadOnly=True;Password=pw");
            using (Form form = new Form())
            {
                DataConnectionUIControl control = Show(form, properties);

                Assert.Equal(" /old/a.tdbd", properties["DataSource"]);
                Assert.True(Find<CheckBox>(control, "readOnlyCheckBox").Checked);
                Assert.False(Find<CheckBox>(control, "exclusiveCheckBox").Checked);
                Assert.True(Find<CheckBox>(control, "includePasswordCheckBox").Checked);
                Assert.Null(properties["Persist Security Info"]);

                // The spaces around the new location do not reach the connection, which reads its
                // DataSource as /new/b.tdbd.
                Find<TextBox>(control, "databaseLocationTextBox").Text = " /new/b.tdbd ";
                Find<TextBox>(control, "passwordTextBox").Text = "secret";
                Find<CheckBox>(control, "readOnlyCheckBox").Checked = false;
                Find<CheckBox>(control, "exclusiveCheckBox").Checked = true;
                // Unchecking and then checking include-password again runs both changes through
                // the page, and the password still ends up in the connection string.
                Find<CheckBox>(control, "includePasswordCheckBox").Checked = false;
                Find<CheckBox>(control, "includePasswordCheckBox").Checked = true;
            }

            // Only DataSource, Exclusive and Password reach the connection string. ReadOnly, now
            // unchecked, is left out, and the password is written in quotes.
            TurboDBConnection connection = new TurboDBConnection { ConnectionString = properties.ToFullString() };
            Assert.Equal("/new/b.tdbd", connection.DataSource);
            Assert.False(connection.ReadOnly);
            Assert.True(connection.Exclusive);
            Assert.Equal("DataSource=\"/new/b.tdbd\";Exclusive=True;Password=\"secret\"", connection.ConnectionString);
        }

        [Theory]
        [InlineData("new.tdbd", "New database")]
        [InlineData("missing/new.tdbd", "Error creating Database")]
        public void CreateButtonCreatesTheDatabaseThroughTheProvider(string fileName, string shownTitle)
        {
            // The missing subfolder is not created here, so that case fails to create the file and
            // the message box carries the error title instead of "New database".
            string path = Path.Combine(Path.GetDirectoryName(TempDb.NewPath()), fileName);
            DataConnectionProperties properties = new DataConnectionProperties();
            properties["DataSource"] = "old.tdbd";
            using (Form form = new Form())
            {
                DataConnectionUIControl control = Show(form, properties);
                Find<ComboBox>(control, "encryptionMethodCombobox").SelectedItem = "Fast";
                Find<TextBox>(control, "passwordTextBox").Text = "pw";

                Assert.Equal(shownTitle, AnswerDialogs(path, () => Find<Button>(control, "dsCreateBtn").PerformClick()));
            }

            // The dialog title decides the expected outcome: on success the file exists and
            // DataSource points at it, and on failure DataSource keeps old.tdbd.
            bool created = shownTitle == "New database";
            Assert.Equal(created, File.Exists(path));
            Assert.Equal(created ? path : "old.tdbd", properties["DataSource"]);
            if (created)
                using (TurboDBConnection connection = EncryptionTests.Connect(path, "pw"))
                {
                    connection.Open();
                    Assert.Equal(EncryptionType.Fast, connection.EncryptionType);
                }
        }

        /// <summary>
        /// Runs click and answers the modal windows it opens (Mono's own file dialog and message
        /// box): the file dialog gets fileName and is saved; the message box is closed and its
        /// title returned.
        /// </summary>
        private static string AnswerDialogs(string fileName, System.Action click)
        {
            // The timer, checking every 100 ms, answers the dialogs, because click does not return
            // while a modal dialog is open.
            string title = null;
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The newest modal form counts as the file dialog if it has a Save button and
                    // as the message box otherwise. In the file dialog, the combo box with empty
                    // text takes the file name.
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                    Button save = dialog == null ? null : dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Save");
                    if (save != null)
                    {
                        dialog.Controls.OfType<ComboBox>().First(b => b.Text == "").Text = fileName;
                        save.PerformClick();
                    }
                    else if (dialog != null)
                    {
                        title = dialog.Text;
                        dialog.Close();
                    }
                };
                timer.Start();
                click();
            }
            return title;
        }
    }
}
