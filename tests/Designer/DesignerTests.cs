/*
 * Exercises the provider's design-time support on a design surface. xUnit builds a new instance of
 * the class for each test and calls Dispose after it, so every test gets a fresh surface.
 * Components are created on the surface by type and name, verbs are invoked by their menu text,
 * and property editors are fetched through TypeDescriptor. Each dialog raised in between is
 * handled by an Answer scope whose handler finds controls by name, fills them in and clicks a
 * button. The assertions after the scope check what the dialog left on the component, the file
 * system or the project.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE.FolderProject;
using Fenviria.TurboDBManaged;
using Fenviria.TurboDBManaged.DataAdapter;
using FenviRia.TurboDB.Design.Dialogs;
using Xunit;
using static Tests.Surface;

namespace Tests
{
    /// <summary>
    /// The designers as the forms designer creates them, from the names in the provider's
    /// attributes, with their verbs and editors; each dialog is answered by the test.
    /// </summary>
    public class DesignerTests : IDisposable
    {
        private readonly Surface surface = new Surface();

        public void Dispose()
        {
            surface.Dispose();
        }

        // A connection component on the surface, to a database holding Person(Id, FullName).
        private TurboDBConnection Database()
        {
            string path = TempDb.Create();
            // The table and rows are written through a separate connection, closed by the using
            // before the designed component exists. Ids come from the names' hash codes and are
            // never asserted; the preview sorts by FullName instead.
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Person (Id Integer NOT NULL PRIMARY KEY, FullName WChar(40))");
                foreach (string name in new[] { "Bert", "Anna" })
                {
                    TurboDBCommand insert = new TurboDBCommand("INSERT INTO Person VALUES(@id, @name)", connection);
                    insert.Parameters.Add(new TurboDBParameter("@id", name.GetHashCode()));
                    insert.Parameters.Add(new TurboDBParameter("@name", name));
                    insert.ExecuteNonQuery();
                }
            }
            // The adapter wizard tests expect the name "connection1" in their connection box. The
            // path is quoted in the connection string, the same form the data source editor
            // writes.
            TurboDBConnection designed = surface.Create<TurboDBConnection>("connection1");
            designed.ConnectionString = "DataSource=\"" + path + "\"";
            return designed;
        }

        /// <summary>
        /// Creating an adapter on the surface opens the wizard, and Cancel leaves an adapter with
        /// no select command, which the calling tests then set up by hand.
        /// </summary>
        private TurboDBDataAdapter CancelledAdapter()
        {
            using (new Answer<TurboDBDataAdapterWizard>(wizard => Find<Button>(wizard, "CancelBtn").PerformClick()))
                return surface.Create<TurboDBDataAdapter>("adapter1");
        }

        /// <summary>
        /// The new path has no file yet, so with CreateBox checked OK must create the database file
        /// and store that path as the connection's data source.
        /// </summary>
        [Fact]
        public void SelectDatabaseCreatesTheChosenDatabase()
        {
            TurboDBConnection connection = surface.Create<TurboDBConnection>("connection1");
            string path = TempDb.NewPath();
            using (new Answer<SelectDatabaseDlg>(dlg =>
            {
                Find<TextBox>(dlg, "DatabaseBox").Text = path;
                Find<CheckBox>(dlg, "CreateBox").Checked = true;
                Find<Button>(dlg, "OkBtn").PerformClick();
            }))
                surface.Invoke(connection, "Select Database...");

            Assert.True(File.Exists(path));
            Assert.Equal(path, connection.DataSource);
        }

        /// <summary>
        /// The dialog opens on the current data source. Creating a file in a missing folder puts
        /// text in the error label and keeps the dialog open, so Cancel can still be clicked and
        /// the old data source stays.
        /// </summary>
        [Fact]
        public void SelectDatabaseShowsWhyItCannotCreateAndCancelKeepsTheConnection()
        {
            TurboDBConnection connection = surface.Create<TurboDBConnection>("connection1");
            connection.ConnectionString = "DataSource=old.tdbd";
            using (new Answer<SelectDatabaseDlg>(dlg =>
            {
                Assert.Equal("old.tdbd", Find<TextBox>(dlg, "DatabaseBox").Text);
                Find<TextBox>(dlg, "DatabaseBox").Text = Path.Combine(TempDb.NewPath(), "no such folder", "new.tdbd");
                Find<CheckBox>(dlg, "CreateBox").Checked = true;
                Find<Button>(dlg, "OkBtn").PerformClick();
                Assert.NotEqual("", Find<Label>(dlg, "ErrorLabel").Text);
                Find<Button>(dlg, "CancelBtn").PerformClick();
            }))
                surface.Invoke(connection, "Select Database...");

            Assert.Equal("old.tdbd", connection.DataSource);
        }

        [Fact]
        public void AboutShowsTheProviderVersionAndThePlaceholderImage()
        {
            TurboDBConnection connection = surface.Create<TurboDBConnection>("connection1");
            using (new Answer<AboutDialog>(dlg =>
            {
                // The label carries the provider assembly's version; Close ends the modal dialog
                // so the verb call returns.
                Assert.Equal("Version " + typeof(TurboDBConnection).Assembly.GetName().Version, Find<Label>(dlg, "EditionLabel").Text);
                Assert.NotNull(Find<PictureBox>(dlg, "pictureBox1").Image);
                dlg.Close();
            }))
                surface.Invoke(connection, "About TurboDB...");
        }

        [Fact]
        public void AboutDialog2ShowsNoLicenceHolder()
        {
            // The dialog is built directly, and with null as its first argument the user label
            // reads "not available".
            using (AboutDialog2 dlg = new AboutDialog2(null, typeof(DesignerTests).Assembly))
            {
                Assert.Equal("TurboDB Managed for .NET 2.0", Find<Label>(dlg, "TitleLabel").Text);
                Assert.Equal("not available", Find<Label>(dlg, "UserInfo").Text);
            }
        }

        /// <summary>
        /// The wizard preselects the surface's connection component. After OK the select command
        /// uses that same instance, and insert, update and delete commands are generated for
        /// Person, whose Id is its primary key.
        /// </summary>
        [Fact]
        public void NewAdapterOpensTheWizardWhichSetsAllFourCommands()
        {
            TurboDBConnection connection = Database();
            TurboDBDataAdapter adapter;
            using (new Answer<TurboDBDataAdapterWizard>(wizard =>
            {
                Assert.Equal("connection1", Find<ComboBox>(wizard, "ConnectionBox").Text);
                Find<TextBox>(wizard, "SelectBox").Text = "SELECT Id, FullName FROM Person";
                Find<Button>(wizard, "OkBtn").PerformClick();
            }))
                adapter = surface.Create<TurboDBDataAdapter>("adapter1");

            Assert.Same(connection, adapter.SelectCommand.Connection);
            Assert.Equal("SELECT Id, FullName FROM Person", adapter.SelectCommand.CommandText);
            Assert.StartsWith("INSERT", adapter.InsertCommand.CommandText);
            Assert.StartsWith("UPDATE", adapter.UpdateCommand.CommandText);
            Assert.StartsWith("DELETE", adapter.DeleteCommand.CommandText);
        }

        /// <summary>
        /// The wizard reopens with the adapter's connection and select text. Unchecking GenerateBox
        /// keeps the select command but leaves InsertCommand null, though one was set beforehand.
        /// </summary>
        [Fact]
        public void ConfigureStartsFromTheSelectCommandAndCanLeaveOutTheOthers()
        {
            TurboDBConnection connection = Database();
            TurboDBDataAdapter adapter = CancelledAdapter();
            adapter.SelectCommand = new TurboDBCommand("SELECT Id FROM Person", connection);
            adapter.InsertCommand = new TurboDBCommand("INSERT INTO Person (Id) VALUES (@Id)", connection);
            using (new Answer<TurboDBDataAdapterWizard>(wizard =>
            {
                Assert.Equal("connection1", Find<ComboBox>(wizard, "ConnectionBox").Text);
                Assert.Equal("SELECT Id FROM Person", Find<TextBox>(wizard, "SelectBox").Text);
                Find<CheckBox>(wizard, "GenerateBox").Checked = false;
                Find<Button>(wizard, "OkBtn").PerformClick();
            }))
                surface.Invoke(adapter, "Configure Data Adapter...");

            Assert.Equal("SELECT Id FROM Person", adapter.SelectCommand.CommandText);
            Assert.Null(adapter.InsertCommand);
        }

        /// <summary>
        /// Database() is called only to place connection1 on the surface. Querying a missing table
        /// makes OK report an error instead of closing, and after Cancel the adapter still has no
        /// select command.
        /// </summary>
        [Fact]
        public void WizardShowsWhyTheCommandsCannotBeBuiltAndLeavesTheAdapterAlone()
        {
            Database();
            TurboDBDataAdapter adapter = CancelledAdapter();
            using (new Answer<TurboDBDataAdapterWizard>(wizard =>
            {
                Find<TextBox>(wizard, "SelectBox").Text = "SELECT * FROM Missing";
                Find<Button>(wizard, "OkBtn").PerformClick();
                Assert.NotEqual("", Find<Label>(wizard, "ErrorLabel").Text);
                Find<Button>(wizard, "CancelBtn").PerformClick();
            }))
                surface.Invoke(adapter, "Configure Data Adapter...");

            Assert.Null(adapter.SelectCommand);
        }

        [Fact]
        public void PreviewShowsTheAdaptersRows()
        {
            TurboDBConnection connection = Database();
            TurboDBDataAdapter adapter = CancelledAdapter();
            adapter.SelectCommand = new TurboDBCommand("SELECT FullName FROM Person ORDER BY FullName", connection);
            using (new Answer<TurboDBPreviewDataDialog>(dlg =>
            {
                // The grid is bound to a DataTable, and ORDER BY FullName fixes the expected order
                // as Anna, then Bert.
                DataTable shown = (DataTable)Find<DataGridView>(dlg, "DataGrid").DataSource;
                Assert.Equal(new object[] { "Anna", "Bert" }, shown.Rows.Cast<DataRow>().Select(row => row[0]));
                dlg.Close();
            }))
                surface.Invoke(adapter, "Preview Data...");
        }

        [Fact]
        public void GenerateDatasetOutsideVisualStudioSaysSo()
        {
            // Project() is not called, so no DTE service is on the surface and the verb shows a
            // message box, which is handled as a plain Form.
            TurboDBDataAdapter adapter = CancelledAdapter();
            string message = null;
            using (new Answer<Form>(box =>
            {
                // Mono's message box keeps its text in a field of its own.
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            }))
                surface.Invoke(adapter, "Generate Dataset...");

            Assert.Equal("This wizard is available in the 'Microsoft Visual Studio' IDE only.", message);
        }

        // A project folder named Tests, served to the surface as Visual Studio's DTE, so that the
        // DataSets of this assembly (namespace Tests) count as the project's.
        private FolderProject Project()
        {
            // The folder sits beside the temporary database paths, and CreateDirectory leaves an
            // existing folder as it is.
            string folder = Path.Combine(Path.GetDirectoryName(TempDb.NewPath()), "Tests");
            Directory.CreateDirectory(folder);
            FolderProject project = new FolderProject(folder);
            surface.Host.AddService(typeof(EnvDTE.DTE), project.Dte);
            return project;
        }

        /// <summary>
        /// GenerateDatasetOffersTheProjectsDataSetWithItsSchema expects "OrdersSet" as the single
        /// existing DataSet, matching this class in namespace Tests and the OrdersSet.xsd that test
        /// writes.
        /// </summary>
        private class OrdersSet : DataSet
        {
        }

        /// <summary>
        /// With a project served, the dialog creates PersonSet. It writes PersonSet.xsd into the
        /// project folder, with the adapter's columns in select order under the table "Table", and
        /// adds the file as the single project item with the MSDataSetGenerator tool.
        /// FileInfo.FullName makes the item's name a full path before comparing.
        /// </summary>
        [Fact]
        public void GenerateDatasetWritesTheSchemaIntoTheProject()
        {
            FolderProject project = Project();
            TurboDBConnection connection = Database();
            TurboDBDataAdapter adapter = CancelledAdapter();
            adapter.SelectCommand = new TurboDBCommand("SELECT Id, FullName FROM Person", connection);
            using (new Answer<TurboDBGenerateDataSetDialog>(dlg =>
            {
                Find<TextBox>(dlg, "NewBox").Text = "PersonSet";
                Find<CheckBox>(dlg, "AddBox").Checked = false;
                Find<Button>(dlg, "OkBtn").PerformClick();
            }))
                surface.Invoke(adapter, "Generate Dataset...");

            DataSet generated = new DataSet();
            generated.ReadXmlSchema(Path.Combine(project.Folder, "PersonSet.xsd"));
            Assert.Equal("PersonSet", generated.DataSetName);
            Assert.Equal(new[] { "Id", "FullName" }, generated.Tables["Table"].Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            FolderProject.Item item = project.Items.Single();
            Assert.Equal(Path.Combine(project.Folder, "PersonSet.xsd"), new FileInfo(item.FileName).FullName);
            Assert.Equal("MSDataSetGenerator", item.CustomTool);
        }

        [Fact]
        public void GenerateDatasetOffersTheProjectsDataSetWithItsSchema()
        {
            // With an OrdersSet schema in the project, the dialog opens on the existing-DataSet
            // choice listing only OrdersSet, and cancelling adds no project item.
            FolderProject project = Project();
            new DataSet("OrdersSet").WriteXmlSchema(Path.Combine(project.Folder, "OrdersSet.xsd"));
            TurboDBDataAdapter adapter = CancelledAdapter();
            using (new Answer<TurboDBGenerateDataSetDialog>(dlg =>
            {
                Assert.True(Find<RadioButton>(dlg, "ExistingRadio").Checked);
                Assert.Equal(new object[] { "OrdersSet" }, Find<ComboBox>(dlg, "ExistingBox").Items.Cast<object>());
                Find<Button>(dlg, "CancelBtn").PerformClick();
            }))
                surface.Invoke(adapter, "Generate Dataset...");

            Assert.Empty(project.Items);
        }

        [Fact]
        public void GenerateDataSetDialogAddsTheAdaptersTableToTheChosenDataSet()
        {
            // The dialog gets a list holding one DataSet and is shown directly. OK keeps that
            // DataSet chosen, and its schema gains the adapter's table "Table" after the existing
            // "Other".
            DataSet existing = new DataSet("Orders");
            existing.Tables.Add("Other");
            using (TurboDBGenerateDataSetDialog dlg = new TurboDBGenerateDataSetDialog(new ArrayList { existing }))
            {
                dlg.DataAdapter = new TurboDBDataAdapter("SELECT Id, FullName FROM Person", Database());
                using (new Answer<TurboDBGenerateDataSetDialog>(shown => Find<Button>(shown, "OkBtn").PerformClick()))
                    Assert.Equal(DialogResult.OK, dlg.ShowDialog());

                Assert.Equal("Orders", dlg.DataSetName);
                DataSet generated = new DataSet();
                generated.ReadXmlSchema(new StringReader(dlg.DataSetXmlSchema));
                Assert.Equal(new[] { "Other", "Table" }, generated.Tables.Cast<DataTable>().Select(table => table.TableName));
                Assert.True(generated.Tables["Table"].Columns.Contains("FullName"));
            }
        }

        /// <summary>
        /// EditValue gets a null context and the surface host as service provider. OK returns the
        /// edited text, while Cancel returns the value passed in, "SELECT 1", which the query box
        /// also opens with.
        /// </summary>
        [Theory]
        [InlineData("OkBtn", "SELECT * FROM Person")]
        [InlineData("CancelBtn", "SELECT 1")]
        public void QueryEditorGivesBackTheTextOnlyOnOk(string button, string expected)
        {
            TurboDBCommand command = surface.Create<TurboDBCommand>("command1");
            command.CommandText = "SELECT 1";
            PropertyDescriptor property = TypeDescriptor.GetProperties(command)["CommandText"];
            object edited;
            using (new Answer<QueryDlg>(dlg =>
            {
                Assert.Equal("SELECT 1", Find<TextBox>(dlg, "QueryBox").Text);
                Find<TextBox>(dlg, "QueryBox").Text = "SELECT * FROM Person";
                Find<Button>(dlg, button).PerformClick();
            }))
                edited = ((UITypeEditor)property.GetEditor(typeof(UITypeEditor))).EditValue(null, surface.Host, property.GetValue(command));

            Assert.Equal(expected, edited);
        }

        [Fact]
        public void CommandEditorSetsTheCommandsText()
        {
            TurboDBCommand command = surface.Create<TurboDBCommand>("command1");
            // This is the editor of the command component itself, and it returns the same command
            // with its text changed in place.
            UITypeEditor editor = (UITypeEditor)TypeDescriptor.GetEditor(command, typeof(UITypeEditor));
            using (new Answer<QueryDlg>(dlg =>
            {
                Find<TextBox>(dlg, "QueryBox").Text = "SELECT FullName FROM Person";
                Find<Button>(dlg, "OkBtn").PerformClick();
            }))
                Assert.Same(command, editor.EditValue(null, surface.Host, command));

            Assert.Equal("SELECT FullName FROM Person", command.CommandText);
        }

        /// <summary>
        /// The editor gets the whole connection string but replaces only DataSource, writing it
        /// first and quoted while ReadOnly=True is kept. The result is stored back through the
        /// property descriptor.
        /// </summary>
        [Fact]
        public void DataSourceEditorChangesOnlyTheDataSource()
        {
            TurboDBConnection connection = surface.Create<TurboDBConnection>("connection1");
            connection.ConnectionString = "DataSource=old.tdbd;ReadOnly=True";
            PropertyDescriptor property = TypeDescriptor.GetProperties(connection)["ConnectionString"];
            using (new Answer<SelectDatabaseDlg>(dlg =>
            {
                Find<TextBox>(dlg, "DatabaseBox").Text = "new.tdbd";
                Find<Button>(dlg, "OkBtn").PerformClick();
            }))
                property.SetValue(connection, ((UITypeEditor)property.GetEditor(typeof(UITypeEditor))).EditValue(null, surface.Host, property.GetValue(connection)));

            Assert.Equal("DataSource=\"new.tdbd\";ReadOnly=True", connection.ConnectionString);
        }

        /// <summary>
        /// TypeDescriptor must report a DesignTimeVisibleAttribute matching the command's
        /// DesignTimeVisible value. The attribute compares by that value, so Assert.Equal tells
        /// true and false apart.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CommandDesignerTakesDesignTimeVisibleFromTheCommand(bool visible)
        {
            TurboDBCommand command = surface.Create<TurboDBCommand>("command1");
            command.DesignTimeVisible = visible;

            Assert.Equal(new DesignTimeVisibleAttribute(visible), TypeDescriptor.GetAttributes(command)[typeof(DesignTimeVisibleAttribute)]);
        }
    }
}
