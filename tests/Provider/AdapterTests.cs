/*
 * Drives the data adapter and command builder against temporary databases. OpenWithPersons creates
 * a Person table with an AutoInc key and three rows aged 30. The adapter fills a DataTable, edits
 * go back through Update using the commands the builder supplies, and a fresh Fill checks what the
 * database now holds. Other tests cover the concurrency check on stale rows, key flags in the
 * KeyInfo schema table, and the adapter's fill parameters.
 */
using System.Collections.Generic;
using System.Data;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class AdapterTests
    {
        [Fact]
        public void UpdateWritesChangedAddedAndDeletedRowsBackAndRaisesTheEvents()
        {
            using (TurboDBConnection connection = OpenWithPersons())
            {
                TurboDBDataAdapter adapter = new TurboDBDataAdapter("SELECT * FROM Person", connection);
                // The builder attaches itself to the adapter and supplies the insert, update and
                // delete commands Update needs, so the object need not be kept.
                new TurboDBCommandBuilder(adapter);
                List<string> events = new List<string>();
                // Each event is logged as phase, statement type, name and, for RowUpdated, the
                // affected count, so order and content compare as one list.
                adapter.RowUpdating += (s, e) => events.Add("ing " + e.StatementType + " " + Name(e.Row));
                adapter.RowUpdated += (s, e) => events.Add("ed " + e.StatementType + " " + Name(e.Row) + " " + e.RecordsAffected);
                DataSet set = new DataSet();
                Assert.Equal(3, adapter.Fill(set, "Person"));
                DataTable table = set.Tables["Person"];
                table.Rows[0]["Age"] = 41;
                table.Rows[1].Delete();
                // Cleo's name becomes null, which is why her events show an empty name, as in "ing
                // Update ".
                table.Rows[2]["FullName"] = System.DBNull.Value;
                // The null goes to the AutoInc Id column, leaving the key to the database.
                table.Rows.Add(null, "Dora", 50);
                // Four changes are sent (two updates, one delete, one insert), each affecting one
                // row, so Update returns 4.
                Assert.Equal(4, adapter.Update(set, "Person"));
                // Events follow row order, and each RowUpdating is directly followed by its
                // RowUpdated.
                Assert.Equal(new[] { "ing Update Anna", "ed Update Anna 1", "ing Delete Bert", "ed Delete Bert 1",
                    "ing Update ", "ed Update  1", "ing Insert Dora", "ed Insert Dora 1" }, events);
                DataTable again = new DataTable();
                adapter.Fill(again);
                List<string> rows = new List<string>();
                foreach (DataRow row in again.Rows)
                    rows.Add(row["FullName"] + ":" + row["Age"]);
                // Bert is gone, Anna is 41, Cleo's name is empty with age still 30, and Dora was
                // added at 50.
                Assert.Equal(new[] { "Anna:41", ":30", "Dora:50" }, rows);
            }
        }

        [Fact]
        public void UpdateOfARowChangedSinceTheFillIsAConcurrencyViolation()
        {
            using (TurboDBConnection connection = OpenWithPersons())
            {
                TurboDBDataAdapter adapter = new TurboDBDataAdapter("SELECT * FROM Person", connection);
                new TurboDBCommandBuilder(adapter);
                DataTable table = new DataTable();
                adapter.Fill(table);
                // Changes Bert's age outside the adapter, so the table's original values no longer
                // match the stored row.
                TurboDBCommand change = new TurboDBCommand("UPDATE Person SET Age = @age WHERE FullName = @name", connection);
                change.Parameters.Add(new TurboDBParameter("@age", 99));
                change.Parameters.Add(new TurboDBParameter("@name", "Bert"));
                change.ExecuteNonQuery();
                // Updating the stale row finds no row matching its original values, so no row is
                // affected and the adapter throws.
                table.Rows[1]["FullName"] = "Carl";
                Assert.Throws<DBConcurrencyException>(() => adapter.Update(table));
            }
        }

        [Fact]
        public void SchemaTableMarksThePrimaryKeyNotAnEarlierUniqueKey()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                // Nr is UNIQUE and declared first, while Code is the primary key; IsKey must mark
                // only Code.
                TempDb.Execute(connection, "CREATE TABLE Item (Nr Integer NOT NULL, Code Char(5) NOT NULL, UNIQUE (Nr), PRIMARY KEY (Code))");
                // SchemaOnly with KeyInfo yields column metadata including key flags without
                // reading any rows.
                using (TurboDBDataReader reader = new TurboDBCommand("SELECT * FROM Item", connection).ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    DataTable schema = reader.GetSchemaTable();
                    Assert.Equal(new object[] { false, true }, new[] { schema.Rows[0]["IsKey"], schema.Rows[1]["IsKey"] });
                }
            }
        }

        private static TurboDBConnection OpenWithPersons()
        {
            TurboDBConnection connection = TempDb.Open(TempDb.Create());
            TempDb.Execute(connection, "CREATE TABLE Person (Id AutoInc, FullName WChar(40), Age Integer, PRIMARY KEY (Id))");
            foreach (string name in new[] { "Anna", "Bert", "Cleo" })
            {
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Person (FullName, Age) VALUES(@name, @age)", connection);
                insert.Parameters.Add(new TurboDBParameter("@name", name));
                insert.Parameters.Add(new TurboDBParameter("@age", 30));
                insert.ExecuteNonQuery();
            }
            return connection;
        }

        private static object Name(DataRow row)
        {
            // A deleted row's Current version cannot be read, so the Original version supplies its
            // name.
            return row["FullName", row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current];
        }

        [Fact]
        public void FillParametersAndSchemaOrdinalsMatchTheCommand()
        {
            using (TurboDBConnection connection = OpenWithPersons())
            {
                TurboDBCommand select = new TurboDBCommand("SELECT * FROM Person WHERE Age = @age", connection);
                select.Parameters.Add(new TurboDBParameter("@age", 30));
                // The adapter must report the select command's own parameters as its fill
                // parameters.
                IDataParameter[] parameters = new TurboDBDataAdapter(select).GetFillParameters();
                Assert.Equal("@age", parameters[0].ParameterName);
                using (TurboDBDataReader reader = select.ExecuteReader())
                    foreach (DataRow row in reader.GetSchemaTable().Rows)
                        Assert.Equal(row["ColumnName"], reader.GetName((int)row["ColumnOrdinal"]));
            }
        }
    }
}
