/*
 * Checks the provider through the generic ADO.NET factory API. The factory registered under the
 * invariant name must be TurboDBFactory.Instance, and the connections, commands, adapters,
 * builders and parameters it creates must work together on a real database. Further tests check
 * that builder keys produce a connection string that opens an AES-encrypted database, and that the
 * data source enumerator lists exactly one row.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class FactoryTests
    {
        [Fact]
        public void RegisteredFactoryCreatesTheProviderObjectsThatWorkTogether()
        {
            // GetFactory looks the invariant name up in the DbProviderFactories configuration, so
            // this passes only where the provider is registered.
            DbProviderFactory factory = DbProviderFactories.GetFactory("Fenviria.TurboDBManaged");
            Assert.Same(TurboDBFactory.Instance, factory);
            Assert.True(factory.CanCreateDataSourceEnumerator);
            Assert.IsType<TurboDBDataSourceEnumerator>(factory.CreateDataSourceEnumerator());
            Assert.IsType<TurboDBConnectionStringBuilder>(factory.CreateConnectionStringBuilder());
            string path = TempDb.Create();
            using (DbConnection connection = factory.CreateConnection())
            {
                // Set just before Open, which refuses to run while the flag is false.
                Licence.Pass();
                connection.ConnectionString = "DataSource=" + path;
                connection.Open();
                DbCommand create = factory.CreateCommand();
                create.Connection = connection;
                create.CommandText = "CREATE TABLE Town (Id AutoInc, Title WChar(30), PRIMARY KEY (Id))";
                create.ExecuteNonQuery();
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = "SELECT * FROM Town";
                DbCommandBuilder builder = factory.CreateCommandBuilder();
                // Assigning DataAdapter lets the builder supply the insert command that Update
                // uses.
                builder.DataAdapter = adapter;
                DataTable table = new DataTable();
                adapter.Fill(table);
                // Null goes to the AutoInc Id; the database numbers the row, and the assertion
                // below expects 1 for this first row.
                table.Rows.Add(null, "Ulm");
                Assert.Equal(1, adapter.Update(table));
                DbCommand select = factory.CreateCommand();
                select.Connection = connection;
                select.CommandText = "SELECT Id FROM Town WHERE Title = @title";
                DbParameter title = factory.CreateParameter();
                title.ParameterName = "@title";
                title.Value = "Ulm";
                select.Parameters.Add(title);
                // Assert.Equal compares against the boxed result, so the Id must come back as an
                // int equal to 1.
                Assert.Equal(1, select.ExecuteScalar());
            }
        }

        [Fact]
        public void ConnectionStringBuilderKeysMakeAStringThatOpensTheDatabase()
        {
            // The directory name contains a semicolon, which the connection string must quote for
            // the path to survive parsing.
            string path = Path.Combine(Path.GetDirectoryName(TempDb.NewPath()), "a;b", "secret.tdbd");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            TurboDBConnection creator = new TurboDBConnection(path);
            creator.EncryptionType = EncryptionType.AES;
            creator.SetPassword("pw");
            creator.CreateDatabase();
            TurboDBConnectionStringBuilder builder = new TurboDBConnectionStringBuilder();
            // Defaults before any key is set: the flags read as the string False and Password as
            // empty.
            Assert.Equal(new object[] { "False", "False", "", "False" }, new[] { builder["Exclusive"], builder["ReadOnly"], builder["Password"], builder["Persist Security Info"] });
            builder["DataSource"] = path;
            builder["Password"] = "pw";
            using (TurboDBConnection connection = new TurboDBConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                Licence.Pass();
                connection.Open();
                Assert.Equal(EncryptionType.AES, connection.EncryptionType);
                // Parsing the connection's own string back must restore the same path, semicolon
                // included.
                builder.ConnectionString = connection.ConnectionString;
                Assert.Equal(path, builder["DataSource"]);
            }
        }

        [Fact]
        public void DataSourceEnumeratorListsTheLocalEngine()
        {
            DataTable sources = new TurboDBDataSourceEnumerator().GetDataSources();
            // The enumerator's single row is compared value by value in column order.
            Assert.Equal(new object[] { "TurboDB Managed", "(local)", "No", "3.4.000", "TurboDBFactory" }, sources.Rows[0].ItemArray);
            Assert.Single(sources.Rows);
        }
    }
}
