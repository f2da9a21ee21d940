using System;
using System.Reflection;
using System.Threading.Tasks;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class TransactionTests
    {
        /// <summary>
        /// The command joins the transaction only through this assignment.
        /// </summary>
        private static int Exec(TurboDBTransaction transaction, string sql, params object[] values)
        {
            using (TurboDBCommand command = DdlTests.Command((TurboDBConnection)transaction.Connection, sql, values))
            {
                command.Transaction = transaction;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The caller owns the open connection; the path lets a test reopen the file. Rows start as
        /// a|1 and b|2.
        /// </summary>
        private static string NewAccounts(out TurboDBConnection connection)
        {
            string path = TempDb.Create();
            connection = TempDb.Open(path);
            DdlTests.Exec(connection, "CREATE TABLE Account (Owner WChar(10), Amount Integer)");
            DdlTests.Exec(connection, "INSERT INTO Account VALUES (@p0, @p1)", "a", 1);
            DdlTests.Exec(connection, "INSERT INTO Account VALUES (@p0, @p1)", "b", 2);
            return path;
        }

        [Fact]
        public void RollbackUndoesAndCommitKeepsTheChanges()
        {
            TurboDBConnection c;
            string path = NewAccounts(out c);
            using (c)
            {
                TurboDBTransaction t = (TurboDBTransaction)c.BeginTransaction();
                Assert.Equal(1, Exec(t, "INSERT INTO Account VALUES (@p0, @p1)", "c", 3));
                Assert.Equal(1, Exec(t, "UPDATE Account SET Amount = @p0 WHERE Owner = @p1", 10, "a"));
                Assert.Equal(1, Exec(t, "DELETE FROM Account WHERE Owner = @p0", "b"));
                t.Rollback();
                Assert.Equal(new[] { "a|1", "b|2" }, DdlTests.Rows(c, "SELECT * FROM Account ORDER BY Owner"));

                t = (TurboDBTransaction)c.BeginTransaction();
                Assert.Equal(1, Exec(t, "UPDATE Account SET Amount = @p0 WHERE Owner = @p1", 10, "a"));
                Assert.Equal(1, Exec(t, "INSERT INTO Account VALUES (@p0, @p1)", "c", 3));
                t.Commit();
            }
            // Reopening shows the committed rows reached the file.
            using (c = TempDb.Open(path))
                Assert.Equal(new[] { "a|10", "b|2", "c|3" }, DdlTests.Rows(c, "SELECT * FROM Account ORDER BY Owner"));
        }

        [Fact]
        public void ASecondWriterWaitsForTheLockOfARunningTransaction()
        {
            TurboDBConnection c;
            string path = NewAccounts(out c);
            using (c)
            using (TurboDBConnection second = TempDb.Open(path))
            {
                TurboDBTransaction t = (TurboDBTransaction)c.BeginTransaction();
                Exec(t, "UPDATE Account SET Amount = @p0 WHERE Owner = @p1", 10, "a");
                // The second connection needs the lock held by the open transaction.
                Task<int> waiting = Task.Run(() => DdlTests.Exec(second, "UPDATE Account SET Amount = Amount + @p0", 100));
                // Still running after 300 ms shows it is blocked.
                Assert.False(waiting.Wait(300));
                t.Commit();
                // After the commit it updates both rows: 10 + 100 = 110 and 2 + 100 = 102.
                Assert.Equal(2, waiting.Result);
                Assert.Equal(new[] { "a|110", "b|102" }, DdlTests.Rows(c, "SELECT * FROM Account ORDER BY Owner"));
            }
        }

        [Fact]
        public void ASecondWriterIsRefusedWhenTheLockIsNotFreedInTime()
        {
            // A static setting shared by all connections; the finally restores it so other tests
            // keep the normal wait.
            FieldInfo timeOut = typeof(TurboDBConnection).Assembly.GetType("Fenviria.TurboDBManaged.LockManager").GetField("LockingTimeOut");
            object saved = timeOut.GetValue(null);
            TurboDBConnection c;
            string path = NewAccounts(out c);
            using (c)
            using (TurboDBConnection second = TempDb.Open(path))
                try
                {
                    timeOut.SetValue(null, 100);
                    TurboDBTransaction t = (TurboDBTransaction)c.BeginTransaction();
                    Exec(t, "DELETE FROM Account WHERE Owner = @p0", "a");
                    Exception x = Assert.ThrowsAny<Exception>(() => DdlTests.Exec(second, "DELETE FROM Account WHERE Owner = @p0", "b"));
                    // The type is matched by name because the test has no reference to it.
                    Assert.Equal("LockingException", x.GetType().Name);
                    t.Rollback();
                    // The rollback restored a and freed the lock, so deleting b now succeeds.
                    Assert.Equal(1, DdlTests.Exec(second, "DELETE FROM Account WHERE Owner = @p0", "b"));
                    Assert.Equal(new[] { "a|1" }, DdlTests.Rows(second, "SELECT * FROM Account"));
                }
                finally
                {
                    timeOut.SetValue(null, saved);
                }
        }
    }
}
