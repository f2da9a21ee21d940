/*
 * Runs DDL statements on fresh temporary databases and checks their effect with plain queries. It
 * covers column types, foreign key actions, ALTER TABLE, renaming and dropping tables and indexes,
 * unique indexes over duplicate keys, and catalog creation and compaction. Command, Exec and Rows
 * bind their values by position as @p0, @p1 and so on, and Rows flattens each result row into one
 * bar-joined string. Expected results can therefore be short strings. Each test opens its own
 * database, so none depend on another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class DdlTests
    {
        internal static TurboDBCommand Command(TurboDBConnection connection, string sql, params object[] values)
        {
            TurboDBCommand command = new TurboDBCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.Add(new TurboDBParameter("@p" + i, values[i]));
            return command;
        }

        internal static int Exec(TurboDBConnection connection, string sql, params object[] values)
        {
            using (TurboDBCommand command = Command(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        internal static List<string> Rows(TurboDBConnection connection, string sql, params object[] values)
        {
            List<string> rows = new List<string>();
            using (TurboDBCommand command = Command(connection, sql, values))
            using (TurboDBDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                    rows.Add(string.Join("|", row));
                }
            return rows;
        }

        [Fact]
        public void EveryColumnTypeIsWrittenAndReadBack()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                // Kind gets one row with Id 1, and Thing's Link column K refers to it below.
                Exec(c, "CREATE TABLE Kind (Id AutoInc, Label Char(10))");
                Exec(c, "INSERT INTO Kind (Label) VALUES (@p0)", "k1");
                // The declared column order is the order SELECT * returns. T is left out of the
                // insert, so its default 'x' is what gets read back.
                Exec(c, "CREATE TABLE Thing (Id AutoInc, I Integer NOT NULL, B Byte, S SmallInt, L BigInt, F Float, D Double(4), " +
                    "T Char(20) DEFAULT 'x', W WChar(20), Flag Boolean, Dt Date, Tm Time, Ts TimeStamp, G Guid, " +
                    "M LongVarChar, WM LongVarWChar, Bin LongVarBinary, Color Enum(Red, Green), K Link(Kind))");
                Guid g = Guid.NewGuid();
                DateTime at = new DateTime(2020, 5, 6, 7, 8, 9);
                // The value 1L << 40 lies beyond the 32-bit range, so the BigInt column must keep
                // its high bits.
                Assert.Equal(1, Exec(c, "INSERT INTO Thing (I, B, S, L, F, D, W, Flag, Dt, Tm, Ts, G, M, WM, Bin, Color, K) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16)",
                    -1, (byte)2, (short)3, 1L << 40, 1.5, 2.25, "wïde", true, at.Date, at, at, g, "memo", "wïde memo", new byte[] { 1, 2, 3 }, "Green", 1));
                using (TurboDBDataReader r = Command(c, "SELECT * FROM Thing").ExecuteReader())
                {
                    Assert.True(r.Read());
                    // Id 1 comes from AutoInc, and the Time column reads back as a DateTime on day
                    // 1/1/1 holding only the time. The array stops before K, whose link is checked
                    // through the join instead.
                    object[] expected = { 1, -1, (byte)2, (short)3, 1L << 40, 1.5, 2.25, "x", "wïde", true, at.Date, new DateTime(1, 1, 1, 7, 8, 9), at, g,
                        "memo", "wïde memo", new byte[] { 1, 2, 3 }, "Green" };
                    for (int i = 0; i < expected.Length; i++)
                        Assert.Equal(expected[i], r.GetValue(i));
                }
                Assert.Equal(new[] { "k1" }, Rows(c, "SELECT Kind.Label FROM Thing JOIN Kind ON Thing.K = Kind.Id"));
            }
        }

        [Fact]
        public void ForeignKeyActionsCascadeOrReject()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                Exec(c, "CREATE TABLE Parent (Id Integer NOT NULL PRIMARY KEY, Label Char(10))");
                // Child cascades both deletes and updates. Keeper uses NO ACTION under the name
                // Keep, so its error message names that constraint.
                Exec(c, "CREATE TABLE Child (Id Integer, P Integer, FOREIGN KEY (P) REFERENCES Parent (Id) ON DELETE CASCADE ON UPDATE CASCADE)");
                Exec(c, "CREATE TABLE Keeper (Id Integer, P Integer, CONSTRAINT Keep FOREIGN KEY (P) REFERENCES Parent (Id) ON DELETE NO ACTION)");
                foreach (int id in new[] { 1, 2 })
                    Exec(c, "INSERT INTO Parent VALUES (@p0, @p1)", id, "p" + id);
                Exec(c, "INSERT INTO Child VALUES (@p0, @p1)", 10, 1);
                Exec(c, "INSERT INTO Child VALUES (@p0, @p1)", 11, 2);
                Exec(c, "INSERT INTO Keeper VALUES (@p0, @p1)", 20, 2);

                // Changing parent key 1 to 5 moves child 10 to 5, while child 11 and Keeper's row
                // still refer to 2.
                Assert.Equal(1, Exec(c, "UPDATE Parent SET Id = @p0 WHERE Id = @p1", 5, 1));
                Assert.Equal(new[] { "10|5", "11|2" }, Rows(c, "SELECT * FROM Child ORDER BY Id"));
                // Deleting parent 5 removes child 10 through the cascade.
                Assert.Equal(1, Exec(c, "DELETE FROM Parent WHERE Id = @p0", 5));
                Assert.Equal(new[] { "11|2" }, Rows(c, "SELECT * FROM Child"));
                // Parent 2 is still referenced by Keeper row 20, so NO ACTION refuses the delete.
                // Updating only its Label is still allowed.
                TurboDBException x = Assert.ThrowsAny<TurboDBException>(() => Exec(c, "DELETE FROM Parent WHERE Id = @p0", 2));
                Assert.StartsWith("Constraint 'Keep' violated", x.Message);
                Assert.Equal(1, Exec(c, "UPDATE Parent SET Label = @p0 WHERE Id = @p1", "q2", 2));
                Assert.Equal(new[] { "2|q2" }, Rows(c, "SELECT * FROM Parent"));
            }
        }

        [Fact]
        public void AlterTableChangesColumnsAndConstraintsAndKeepsRows()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                Exec(c, "CREATE TABLE Item (A Integer, S Char(5), Gone Integer, CONSTRAINT Positive CHECK (A > 0))");
                Exec(c, "INSERT INTO Item VALUES (@p0, @p1, @p2)", 1, "42", 7);
                // One statement applies every change: Gone is dropped, S is converted from text to
                // integer, A is renamed, B and C are appended and the check is removed. The
                // columns become Amount, S, B, C, and -2 can now be inserted.
                Exec(c, "ALTER TABLE Item ADD B WChar(5), ADD COLUMN C Integer, DROP Gone, MODIFY S Integer, RENAME A TO Amount, DROP CONSTRAINT Positive");
                Exec(c, "INSERT INTO Item VALUES (@p0, @p1, @p2, @p3)", -2, 3, "b", 4);
                // The old row keeps 1, turns "42" into 42 and gets nulls in the new columns, so it
                // sorts after -2.
                Assert.Equal(new[] { "-2|3|b|4", "1|42||" }, Rows(c, "SELECT Amount, S, B, C FROM Item ORDER BY Amount"));

                // The existing rows already meet both new constraints: their amounts are -2 and 1,
                // and their B values are one "b" and one null.
                Exec(c, "ALTER TABLE Item ADD CONSTRAINT Small CHECK (Amount < 100), ADD CONSTRAINT OneB UNIQUE (B)");
                Assert.StartsWith("Constraint 'Small' violated", Assert.ThrowsAny<TurboDBException>(() =>
                    Exec(c, "INSERT INTO Item (Amount) VALUES (@p0)", 100)).Message);
                Assert.StartsWith("Constraint 'OneB' violated", Assert.ThrowsAny<TurboDBException>(() =>
                    Exec(c, "INSERT INTO Item (Amount, B) VALUES (@p0, @p1)", 5, "b")).Message);
                // a change the rows cannot take leaves the table as it was
                Assert.StartsWith("Cannot alter table 'Item'", Assert.ThrowsAny<TurboDBException>(() => Exec(c, "ALTER TABLE Item MODIFY Amount Char(10)")).Message);
                // Once OneB is dropped, a second "b" is accepted.
                Exec(c, "ALTER TABLE Item DROP CONSTRAINT OneB");
                Exec(c, "INSERT INTO Item (Amount, B) VALUES (@p0, @p1)", 5, "b");
                // The refused MODIFY left Amount an integer, and the rejected inserts added
                // nothing, so 5 sorts last.
                Assert.Equal(new[] { "-2|3|b|4", "1|42||", "5||b|" }, Rows(c, "SELECT Amount, S, B, C FROM Item ORDER BY Amount"));
            }
        }

        [Fact]
        public void TablesAndIndexesAreRenamedAndDropped()
        {
            string path = TempDb.Create();
            using (TurboDBConnection c = TempDb.Open(path))
            {
                Exec(c, "CREATE TABLE Word (Label WChar(10))");
                // Rows go in out of order, so the final ORDER BY shows that sorting happens at
                // query time.
                foreach (string label in new[] { "b", "a", "c" })
                    Exec(c, "INSERT INTO Word VALUES (@p0)", label);
                Exec(c, "CREATE INDEX ByLabel ON Word (Label DESC)");
                // The unique index over Upper(Label) makes "A" collide with the existing "a", so
                // the insert below is refused until this index is dropped.
                Exec(c, "CREATE UNIQUE INDEX ByUpper ON Word AS Upper(Label)");
                Exec(c, "UPDATE INDEX Word.ByLabel");
                Exec(c, "UPDATE INDEX Word.*");
                Assert.ThrowsAny<TurboDBException>(() => Exec(c, "INSERT INTO Word VALUES (@p0)", "A"));
                Exec(c, "RENAME INDEX Word.ByLabel TO ByLabelDown");
                Exec(c, "RENAME TABLE Word TO Term");
                Assert.Equal(new[] { "a", "b", "c" }, Rows(c, "SELECT Label FROM Term ORDER BY Label"));
                Assert.ThrowsAny<TurboDBException>(() => Rows(c, "SELECT * FROM Word"));
            }
            // A second connection on the same path finds both indexes under the new table name
            // Term, so the renames were kept in the file.
            using (TurboDBConnection c = TempDb.Open(path))
            {
                Exec(c, "DROP INDEX Term.ByUpper");
                Exec(c, "DROP INDEX Term.ByLabelDown");
                Exec(c, "INSERT INTO Term VALUES (@p0)", "A");
                Exec(c, "DROP TABLE Term");
                Assert.ThrowsAny<TurboDBException>(() => Rows(c, "SELECT * FROM Term"));
            }
        }

        [Fact]
        public void CreateUniqueIndexOverEqualKeysIsRefusedAndLeavesNoIndex()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                Exec(c, "CREATE TABLE T (Id Integer NOT NULL, Label WChar(20), Qty Integer)");
                Exec(c, "INSERT INTO T VALUES (@p0, @p1, @p2)", 1, "a", 5);
                Exec(c, "INSERT INTO T VALUES (@p0, @p1, @p2)", 2, "a", 7);
                Exec(c, "INSERT INTO T VALUES (@p0, @p1, @p2)", 3, "a", 7);
                // Rows 2 and 3 share Qty 7, so the unique index cannot be built. The later plain
                // index with the same name succeeds only if nothing of the failed one was left.
                TurboDBException x = Assert.ThrowsAny<TurboDBException>(() => Exec(c, "CREATE UNIQUE INDEX QtyIdx ON T (Qty)"));
                Assert.Equal("TurboDBConstraintViolationException", x.GetType().Name);
                Assert.StartsWith("Constraint 'QtyIdx' violated", x.Message);
                Exec(c, "CREATE INDEX QtyIdx ON T (Qty)");
            }
        }

        [Fact]
        public void CreateCatalogMakesADatabaseAndAlterCatalogCompactsThisOne()
        {
            string path = TempDb.Create();
            // The other database sits beside the first; the brackets let CREATE CATALOG take a
            // full path as its name.
            string other = Path.Combine(Path.GetDirectoryName(path), "other.tdbd");
            using (TurboDBConnection c = TempDb.Open(path))
            {
                Exec(c, "CREATE CATALOG [" + other + "]");
                Exec(c, "CREATE TABLE Junk (Data LongVarBinary)");
                Exec(c, "CREATE TABLE Kept (Label Char(10))");
                Exec(c, "INSERT INTO Kept VALUES (@p0)", "kept");
                // Twenty blobs of 100000 bytes each grow the file by about 2 MB, and the size is
                // measured after DROP TABLE. ALTER CATALOG must then bring the file below a tenth
                // of that size while keeping Kept's row.
                for (int i = 0; i < 20; i++)
                    Exec(c, "INSERT INTO Junk VALUES (@p0)", new byte[100000]);
                Exec(c, "DROP TABLE Junk");
                long before = new FileInfo(path).Length;
                Exec(c, "ALTER CATALOG");
                Assert.True(new FileInfo(path).Length < before / 10);
                Assert.Equal(new[] { "kept" }, Rows(c, "SELECT * FROM Kept"));
            }
            // The catalog created earlier opens as an empty database that accepts new tables.
            using (TurboDBConnection c = TempDb.Open(other))
            {
                Exec(c, "CREATE TABLE Fresh (Label Char(10))");
                Assert.Empty(Rows(c, "SELECT * FROM Fresh"));
            }
        }
    }
}
