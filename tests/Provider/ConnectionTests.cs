/*
 * Checks connection basics. A connection refuses to open while the static licence flag is false.
 * Rows written through one connection are read back by it and by a second connection on the same
 * file. A command handed to another connection runs there. TempDb supplies the databases, and
 * Licence.Pass sets the flag that other tests depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenWithoutLicenceIsRefused()
        {
            // Clears the private static flag that Licence.Pass sets, so Open takes the unlicensed
            // path.
            typeof(TurboDBConnection).GetField("licenseChecked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            try
            {
                using (TurboDBConnection connection = new TurboDBConnection(TempDb.NewPath()))
                {
                    Exception x = Assert.ThrowsAny<Exception>(() => connection.Open());
                    Assert.StartsWith("NO LICENSE", x.Message);
                }
            }
            finally
            {
                // Restored in finally, since the static flag is shared by every test in the
                // process.
                Licence.Pass();
            }
        }

        [Fact]
        public void CreatedRowsAreReadBackAndSeenByASecondConnection()
        {
            string path = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Person (FullName WChar(40), Age Integer)");
                foreach (string name in new[] { "Anna", "Bert" })
                {
                    TurboDBCommand insert = new TurboDBCommand("INSERT INTO Person VALUES(@name, @age)", connection);
                    insert.Parameters.Add(new TurboDBParameter("@name", name));
                    // Age is the name's length times ten; both names have four letters, so both
                    // ages are 40.
                    insert.Parameters.Add(new TurboDBParameter("@age", name.Length * 10));
                    Assert.Equal(1, insert.ExecuteNonQuery());
                }
                Assert.Equal(new[] { "Anna:40", "Bert:40" }, ReadPersons(connection));
            }
            // Opened only after the first connection is disposed, showing the rows reached the
            // file.
            using (TurboDBConnection second = TempDb.Open(path))
                Assert.Equal(new[] { "Anna:40", "Bert:40" }, ReadPersons(second));
        }

        private static List<string> ReadPersons(TurboDBConnection connection)
        {
            List<string> rows = new List<string>();
            // ORDER BY fixes the row order, so the list compares equal whatever the storage order.
            using (TurboDBDataReader reader = new TurboDBCommand("SELECT FullName, Age FROM Person ORDER BY FullName", connection).ExecuteReader())
                while (reader.Read())
                    rows.Add(reader.GetString(0) + ":" + reader.GetInt32(1));
            return rows;
        }

        [Fact]
        public void ACommandGivenAnotherConnectionRunsOnIt()
        {
            using (TurboDBConnection first = TempDb.Open(TempDb.Create()))
            using (TurboDBConnection second = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(first, "CREATE TABLE Note (Msg WChar(20))");
                TempDb.Execute(second, "CREATE TABLE Note (Msg WChar(20))");
                System.Data.Common.DbCommand insert = first.CreateCommand();
                insert.CommandText = "INSERT INTO Note VALUES('x')";
                insert.ExecuteNonQuery();
                // Reassigning Connection moves the same command to the second database. Each table
                // ends with exactly one row, so neither run went to both databases.
                insert.Connection = second;
                insert.ExecuteNonQuery();
                Assert.Equal(1, Convert.ToInt32(new TurboDBCommand("SELECT Count(*) FROM Note", first).ExecuteScalar()));
                Assert.Equal(1, Convert.ToInt32(new TurboDBCommand("SELECT Count(*) FROM Note", second).ExecuteScalar()));
            }
        }
    }
}
