/*
 * Exercises database maintenance. Check, compress and repair must keep the surviving rows.
 * ChangeDatabase and Clone must carry the data source across open and closed states. Compress must
 * keep every row of a larger table. SizeWhenClosed closes both the connection and the database
 * before reading the file length, so the size reflects what the file holds on disk.
 */
using System;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void CheckCompressAndRepairKeepTheRows()
        {
            string path = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Note (Id AutoInc, Body WChar(40), PRIMARY KEY (Id))");
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Note (Body) VALUES(@body)", connection);
                insert.Parameters.Add(new TurboDBParameter("@body", "A note to delete later"));
                // 100 identical rows, 90 of which are deleted below, leave space for compress to
                // reclaim.
                for (int i = 0; i < 100; i++)
                    insert.ExecuteNonQuery();
                TurboDBCommand delete = new TurboDBCommand("DELETE FROM Note WHERE Id > @last", connection);
                delete.Parameters.Add(new TurboDBParameter("@last", 10));
                delete.ExecuteNonQuery();
                // The database file is released here, so the connection is reopened afterwards.
                long before = SizeWhenClosed(connection);
                connection.Open();
                Assert.Equal(new[] { "Note" }, connection.GetTableNames());
                connection.CheckDatabase();
                connection.CompressDatabase();
                // Compress must shrink the file below its size from before compressing.
                Assert.True(SizeWhenClosed(connection) < before);
                connection.Open();
                connection.RepairDatabase(RepairOptions.Default);
                // Repair leaves a backup named test_old.tdbd in the database's directory.
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path), "test_old.tdbd")));
                // A second default repair fails while that backup exists; ErasePreviousBackup lets
                // it proceed.
                Assert.Throws<TurboDBException>(() => connection.RepairDatabase(RepairOptions.Default));
                connection.RepairDatabase(RepairOptions.ErasePreviousBackup);
                // Ten rows survive, since only Ids 1 to 10 were kept.
                Assert.Equal(10, Convert.ToInt32(new TurboDBCommand("SELECT COUNT(*) FROM Note", connection).ExecuteScalar()));
                // CloseDatabase throws while the connection is still open.
                Assert.Throws<InvalidOperationException>(() => connection.CloseDatabase());
            }
        }

        [Fact]
        public void ChangeDatabaseAndCloneKeepTheConnectionsState()
        {
            string first = TempDb.Create();
            string second = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(first))
            {
                TempDb.Execute(connection, "CREATE TABLE Note (Body WChar(40))");
                // On an open connection ChangeDatabase switches to the second, still empty
                // database.
                connection.ChangeDatabase(second);
                Assert.Equal(second, connection.DataSource);
                Assert.Empty(connection.GetTableNames());
                connection.Close();
                // On a closed connection ChangeDatabase changes DataSource but leaves the
                // connection closed.
                connection.ChangeDatabase(first);
                Assert.Equal(System.Data.ConnectionState.Closed, connection.State);
                // The clone copies DataSource, so once opened it sees the first database's Note
                // table.
                using (TurboDBConnection clone = (TurboDBConnection)connection.Clone())
                {
                    Assert.Equal(first, clone.DataSource);
                    clone.Open();
                    Assert.Equal(new[] { "Note" }, clone.GetTableNames());
                }
            }
        }

        private static long SizeWhenClosed(TurboDBConnection connection)
        {
            connection.Close();
            connection.CloseDatabase();
            return new FileInfo(connection.DataSource).Length;
        }

        [Fact]
        public void CompressKeepsAllRowsOfATableLargerThanTheCompressCache()
        {
            string path = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Note (Id AutoInc, Body WChar(200), PRIMARY KEY (Id))");
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Note (Body) VALUES(@body)", connection);
                insert.Parameters.Add(new TurboDBParameter("@body", ""));
                // 600 rows with distinct bodies, 100 of them deleted below, so a row lost or mixed
                // up by compress shows in the count or in a body.
                for (int i = 1; i <= 600; i++)
                {
                    insert.Parameters[0].Value = "note " + i;
                    insert.ExecuteNonQuery();
                }
                TempDb.Execute(connection, "DELETE FROM Note WHERE Id > 500");
                connection.CompressDatabase();
                Assert.Equal(500, Convert.ToInt32(new TurboDBCommand("SELECT COUNT(*) FROM Note", connection).ExecuteScalar()));
                // Row 250 must still carry its own body after compress.
                Assert.Equal("note 250", new TurboDBCommand("SELECT Body FROM Note WHERE Id = 250", connection).ExecuteScalar());
            }
            // Compress leaves no .bak file beside the database.
            Assert.False(File.Exists(path + ".bak"));
        }
    }
}
