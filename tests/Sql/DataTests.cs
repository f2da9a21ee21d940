/*
 * Exercises data changes and reads on fresh temporary databases, with DdlTests helpers that run
 * statements, build commands and return rows as '|'-joined fields. The counts returned by INSERT,
 * UPDATE and DELETE are checked against a traced table state. Large memo and binary values are
 * written through parameters and read back both whole and in chunks, and one test writes under a 1
 * MB cache before reopening. The last tests insert keys in scrambled order, using a multiplier
 * modulo a prime, to check duplicate refusal and index reads that delete as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        [Fact]
        public void InsertUpdateAndDeleteReportTheRowsTheyTouch()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Stock (Id AutoInc, Item WChar(20), Qty Integer DEFAULT 5)");
                // Both the @ and the : parameter prefix are accepted.
                Assert.Equal(1, DdlTests.Exec(c, "INSERT INTO Stock (Item, Qty) VALUES (@p0, @p1)", "apple", 1));
                Assert.Equal(1, DdlTests.Exec(c, "INSERT INTO Stock (Item, Qty) VALUES (:p0, :p1)", "pear", 2));
                // Qty is omitted, so its DEFAULT 5 applies, as row "3|plum|5" shows below.
                Assert.Equal(1, DdlTests.Exec(c, "INSERT INTO Stock (Item) VALUES (@p0)", "plum"));
                // DEFAULT VALUES leaves Item null and gives Qty 5, hence "4||5".
                Assert.Equal(1, DdlTests.Exec(c, "INSERT INTO Stock DEFAULT VALUES"));
                // An explicit NULL wins over the default, hence "5|fig|".
                Assert.Equal(1, DdlTests.Exec(c, "INSERT INTO Stock (Item, Qty) VALUES (@p0, NULL)", "fig"));
                // Only apple (1) and pear (2) have Qty below 3; fig's NULL fails the comparison,
                // so copies with Qty 10 and 20 become Ids 6 and 7.
                Assert.Equal(2, DdlTests.Exec(c, "INSERT INTO Stock (Item, Qty) SELECT Item, Qty * 10 FROM Stock WHERE Qty < @p0", 3));
                Assert.Equal(new[] { "1|apple|1", "2|pear|2", "3|plum|5", "4||5", "5|fig|", "6|apple|10", "7|pear|20" },
                    DdlTests.Rows(c, "SELECT * FROM Stock ORDER BY Id"));

                // Ids 1 and 6 are apple and become 101 and 110.
                Assert.Equal(2, DdlTests.Exec(c, "UPDATE Stock SET Qty = Qty + @p0 WHERE Item = @p1", 100, "apple"));
                Assert.Equal(0, DdlTests.Exec(c, "UPDATE Stock SET Qty = @p0 WHERE Item = @p1", 0, "kiwi"));
                // Row 4 has no Item and row 5 no Qty.
                Assert.Equal(2, DdlTests.Exec(c, "DELETE FROM Stock WHERE Qty IS NULL OR Item IS NULL"));
                // Pear 2, plum 5 and pear 20 are below 100; only the two apple rows survive.
                Assert.Equal(3, DdlTests.Exec(c, "DELETE FROM Stock WHERE Qty < @p0", 100));
                Assert.Equal(new[] { "1|apple|101", "6|apple|110" }, DdlTests.Rows(c, "SELECT * FROM Stock ORDER BY Id"));
                Assert.Equal(2, DdlTests.Exec(c, "DELETE FROM Stock"));
            }
        }

        [Fact]
        public void BlobsAndMemosRoundTripThroughParametersAndTheReader()
        {
            string path = TempDb.Create();
            // Each long value ends in a distinct tail that a shortened read would lose, the wide
            // text uses a non-ASCII character, and the fixed Random seed yields the same bytes on
            // every run.
            string memo = new string('m', 70000) + "end";
            string wide = new string('\u00f6', 50000) + "ende";
            byte[] data = new byte[200000];
            new Random(1).NextBytes(data);
            using (TurboDBConnection c = TempDb.Open(path))
            {
                DdlTests.Exec(c, "CREATE TABLE Doc (Title WChar(20), Body LongVarChar, Wide LongVarWChar, Data LongVarBinary)");
                DdlTests.Exec(c, "INSERT INTO Doc VALUES (@p0, @p1, @p2, @p3)", "big", memo, wide, data);
                DdlTests.Exec(c, "INSERT INTO Doc VALUES (@p0, @p1, @p2, @p3)", "small", "short", "kurz", new byte[] { 9 });
                using (TurboDBCommand update = DdlTests.Command(c, "UPDATE Doc SET Data = @p0, Body = @p1 WHERE Title = @p2", DBNull.Value, "changed", "small"))
                {
                    // DBNull carries no type, so the parameter is given DbType.Binary, matching
                    // the Data column, before the command runs.
                    update.Parameters[0].DbType = System.Data.DbType.Binary;
                    Assert.Equal(1, update.ExecuteNonQuery());
                }
            }
            using (TurboDBConnection c = TempDb.Open(path))
            using (TurboDBCommand select = DdlTests.Command(c, "SELECT Body, Wide, Data FROM Doc ORDER BY Title"))
            using (TurboDBDataReader r = select.ExecuteReader())
            {
                // ORDER BY Title puts "big" first and "small" second.
                Assert.True(r.Read());
                Assert.Equal(memo, r.GetString(0));
                Assert.Equal(wide, r.GetString(1));
                Assert.Equal(data, (byte[])r.GetValue(2));
                // With a null buffer, GetBytes returns the field's full length, here 200000.
                Assert.Equal(data.Length, r.GetBytes(2, 0, null, 0, 0));
                byte[] part = new byte[10];
                r.GetBytes(2, 1000, part, 0, part.Length);
                Assert.Equal(new ArraySegment<byte>(data, 1000, 10), part);
                Assert.True(r.Read());
                Assert.Equal("changed", r.GetString(0));
                Assert.Equal("kurz", r.GetString(1));
                Assert.True(r.IsDBNull(2));
            }
        }

        [Fact]
        public void BlobsAndMemosAreReadBackInChunks()
        {
            byte[] data = new byte[10000];
            new Random(2).NextBytes(data);
            string memo = new string('a', 5000) + new string('b', 5000);
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Doc (Body LongVarChar, Data LongVarBinary)");
                DdlTests.Exec(c, "INSERT INTO Doc VALUES (@p0, @p1)", memo, data);
                using (TurboDBDataReader r = DdlTests.Command(c, "SELECT Body, Data FROM Doc").ExecuteReader())
                {
                    Assert.True(r.Read());
                    long n;
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    char[] chars = new char[4096];
                    // Each call returns how many characters it copied, and the loop stops when it
                    // returns 0; the 10000 characters arrive as 4096, 4096 and 1808.
                    for (long offset = 0; (n = r.GetChars(0, offset, chars, 0, chars.Length)) > 0; offset += n)
                        text.Append(chars, 0, (int)n);
                    Assert.Equal(memo, text.ToString());
                    System.IO.MemoryStream bytes = new System.IO.MemoryStream();
                    byte[] buffer = new byte[4096];
                    for (long offset = 0; (n = r.GetBytes(1, offset, buffer, 0, buffer.Length)) > 0; offset += n)
                        bytes.Write(buffer, 0, (int)n);
                    Assert.Equal(data, bytes.ToArray());
                }
            }
        }

        [Fact]
        public void RowsMemosAndIndexesSurviveACacheSmallerThanTheData()
        {
            string path = TempDb.Create();
            Licence.Pass();
            // The connection is built by hand so that Exclusive and CacheSizeMB can be set before
            // Open.
            using (TurboDBConnection c = new TurboDBConnection(path))
            {
                c.Exclusive = false;
                c.CacheSizeMB = 1;
                c.Open();
                for (int t = 0; t < 3; t++)
                {
                    DdlTests.Exec(c, "CREATE TABLE T" + t + " (Id AutoInc, Body LongVarChar, Label WChar(300), PRIMARY KEY (Id))");
                    DdlTests.Exec(c, "CREATE INDEX ByLabel" + t + " ON T" + t + " (Label)");
                    using (TurboDBCommand insert = DdlTests.Command(c, "INSERT INTO T" + t + " (Body, Label) VALUES (@p0, @p1)", "", ""))
                        for (int i = 1; i <= 300; i++)
                        {
                            // Each table repeats its own letter ('a', 'b', 'c'), 600 + i times,
                            // giving bodies of 601 to 900 characters.
                            insert.Parameters[0].Value = new string((char)('a' + t), 600 + i);
                            // 7919 shares no factor with 1000, so i * 7919 % 1000 differs for
                            // every i up to 300 and the labels arrive unsorted: i = 1 gives
                            // "n919…", i = 2 gives "n838…".
                            insert.Parameters[1].Value = "n" + (i * 7919 % 1000) + new string('l', 100);
                            insert.ExecuteNonQuery();
                        }
                }
            }
            using (TurboDBConnection c = TempDb.Open(path))
                for (int t = 0; t < 3; t++)
                {
                    Assert.Equal(new List<string> { "300" }, DdlTests.Rows(c, "SELECT COUNT(*) FROM T" + t));
                    // Every 23rd row, i = 1, 24, …, 300, is looked up by its label after
                    // reopening.
                    for (int i = 1; i <= 300; i += 23)
                        Assert.Equal(new List<string> { new string((char)('a' + t), 600 + i) },
                            DdlTests.Rows(c, "SELECT Body FROM T" + t + " WHERE Label = @p0", "n" + (i * 7919 % 1000) + new string('l', 100)));
                }
        }

        [Fact]
        public void UniqueKeyRefusesEveryDuplicate()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Part (Nr Integer NOT NULL, Label WChar(10), PRIMARY KEY (Nr))");
                // 401 is prime, so i * 7 % 401 for i = 1..400 hits each of 1..400 exactly once, in
                // scrambled order.
                for (int i = 1; i <= 400; i++)
                    DdlTests.Exec(c, "INSERT INTO Part VALUES (@p0, @p1)", i * 7 % 401, "p" + i);
                List<int> accepted = new List<int>();
                // Every key now exists, so each insert must throw; any insert that succeeds lands
                // in accepted.
                for (int nr = 1; nr <= 400; nr++)
                    try { DdlTests.Exec(c, "INSERT INTO Part VALUES (@p0, @p1)", nr, "again"); accepted.Add(nr); }
                    catch (TurboDBException) { }
                Assert.Empty(accepted);
                Assert.Equal(new List<string> { "400" }, DdlTests.Rows(c, "SELECT COUNT(*) FROM Part"));
            }
        }

        [Fact]
        public void ReadingThroughAnIndexWhileDeletingTheReadRowsSkipsNoRow()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Task (Nr Integer, Done Boolean)");
                // 311 is prime, so i * 7 % 311 for i = 1..310 stores each of 1..310 once, out of
                // order, before the index is created.
                for (int i = 1; i <= 310; i++)
                    DdlTests.Exec(c, "INSERT INTO Task VALUES (@p0, @p1)", i * 7 % 311, false);
                DdlTests.Exec(c, "CREATE INDEX ByNr ON Task (Nr)");
                List<int> seen = new List<int>();
                using (TurboDBDataReader r = DdlTests.Command(c, "SELECT Nr FROM Task WHERE Nr >= 1 AND Nr <= 310").ExecuteReader())
                    while (r.Read())
                    {
                        int nr = Convert.ToInt32(r.GetValue(0));
                        seen.Add(nr);
                        // Deleting every other row just read must not make the reader skip the row
                        // that follows it.
                        if (nr % 2 == 0)
                            DdlTests.Exec(c, "DELETE FROM Task WHERE Nr = @p0", nr);
                    }
                // The expected ascending order 1..310 is the order of ByNr, not the order of
                // insertion.
                Assert.Equal(Enumerable.Range(1, 310), seen);
            }
        }
    }
}
