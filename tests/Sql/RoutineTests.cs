/*
 * Declares SQL functions, procedures and batches and runs them through commands, and binds routine
 * declarations to the CLR methods of ClrRoutines and ClrLongest. Several tests create routines on
 * one connection and call them after reopening, so the stored routine text must load again from
 * the file. CLR tests copy the test assembly next to the database as Tests.dll, the assembly that
 * the EXTERNAL NAME clauses name as Tests. Scalar runs one statement and returns the first value
 * of its result.
 */
using System;
using System.Data;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    /// <summary>The CLR routines the tests declare in SQL.</summary>
    public static class ClrRoutines
    {
        public static long Twice(long x) { return 2 * x; }
        public static string Greet(string name) { return "Hello " + name; }
        /// <summary>
        /// The SQL procedure Write maps here, so calling it writes text to the file at path,
        /// replacing any content.
        /// </summary>
        public static void Write(string path, string text) { File.WriteAllText(path, text); }
    }

    /// <summary>A CLR aggregate: the longest string.</summary>
    public class ClrLongest
    {
        /// <summary>
        /// Longest string accumulated so far; it stays null until a non-null input arrives.
        /// </summary>
        string longest;
        public void Init() { longest = null; }
        /// <summary>
        /// Null inputs are skipped, and the strict comparison keeps the first of several equally
        /// long strings.
        /// </summary>
        public void Accumulate(string s) { if (s != null && (longest == null || s.Length > longest.Length)) longest = s; }
        public string Terminate() { return longest; }
    }

    public class RoutineTests
    {
        /// <summary>
        /// Parameters are added in the given order; ExecuteScalar returns the first column of the
        /// first row.
        /// </summary>
        static object Scalar(TurboDBConnection connection, string sql, params TurboDBParameter[] parameters)
        {
            TurboDBCommand command = new TurboDBCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// Fact multiplies 2 through n: 5 gives 2*3*4*5 = 120; 0 skips the loop and keeps 1; -1
        /// also skips it, and the IF then sets 0.
        /// </summary>
        [Theory]
        [InlineData(5, 120L)]
        [InlineData(0, 1L)]
        [InlineData(-1, 0L)]
        public void SqlFunction(int n, long expected)
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, @"CREATE FUNCTION Fact(@n Integer) RETURNS Integer AS
BEGIN
  DECLARE @r Integer
  DECLARE @i Integer
  SET @r = 1
  SET @i = 2
  WHILE @i <= @n BEGIN
    SET @r = @r * @i
    SET @i = @i + 1
  END
  IF @n < 0 THEN SET @r = 0
  RETURN @r
END");
                Assert.Equal(expected, Convert.ToInt64(Scalar(connection, "SELECT Fact(@x)", new TurboDBParameter("@x", n))));
            }
        }

        [Fact]
        public void SetAcceptsAValueThatConvertsToTheVariable()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                // SET converts the Integer 5 into the Float variable, so dividing by 2 gives 2.5.
                TempDb.Execute(connection, @"CREATE FUNCTION Half(@n Integer) RETURNS Float AS
BEGIN
  DECLARE @f Float
  SET @f = @n
  RETURN @f / 2
END");
                Assert.Equal(2.5, Convert.ToDouble(Scalar(connection, "SELECT Half(@x)", new TurboDBParameter("@x", 5))));
            }
        }

        [Fact]
        public void WhileReportsAllRowsItsBodyInserts()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, "CREATE TABLE Counter (N Integer)");
                // The count returned for the batch adds up the three inserts made inside the loop
                // body.
                Assert.Equal(3, TempDb.Execute(connection, @"BEGIN
  DECLARE @i Integer
  SET @i = 0
  WHILE @i < 3 BEGIN
    INSERT INTO Counter VALUES(@i)
    SET @i = @i + 1
  END
END"));
                Assert.Equal(3, Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM Counter")));
            }
        }

        [Fact]
        public void ProcedureTextKeepsNotInAndTop()
        {
            string path = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Person (FullName WChar(20), Age Integer)");
                TempDb.Execute(connection, "INSERT INTO Person VALUES('Anna', 30)");
                TempDb.Execute(connection, "INSERT INTO Person VALUES('Bert', 40)");
                TempDb.Execute(connection, "CREATE PROCEDURE Others() AS BEGIN SELECT FullName FROM Person WHERE Age NOT IN (30) END");
                TempDb.Execute(connection, "CREATE PROCEDURE FirstOne() AS BEGIN SELECT TOP 1 FullName FROM Person WHERE FullName <> '{x}' ORDER BY FullName END");
            }
            // Reopening makes both procedures load from their stored text: NOT IN (30) leaves only
            // Bert, TOP 1 over names in ascending order gives Anna, and the literal '{x}' must
            // survive storage.
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                Assert.Equal("Bert", QueryTests.Rows(connection, "CALL Others()"));
                Assert.Equal("Anna", QueryTests.Rows(connection, "CALL FirstOne()"));
            }
        }

        [Fact]
        public void Procedure()
        {
            string path = TempDb.Create();
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE TABLE Journal (Msg WChar(20), N Integer)");
                TempDb.Execute(connection, "CREATE PROCEDURE AddLog(@m WChar(20), @n Integer) AS BEGIN INSERT INTO Journal VALUES(@m, @n) END");
                // The CALL text passes its own parameters @a and @b as arguments, while the
                // StoredProcedure form below uses the declared names @m and @n.
                TurboDBCommand call = new TurboDBCommand("CALL AddLog(@a, @b)", connection);
                call.Parameters.Add(new TurboDBParameter("@a", "text"));
                call.Parameters.Add(new TurboDBParameter("@b", 1));
                call.ExecuteNonQuery();
                TurboDBCommand sp = new TurboDBCommand("AddLog", connection, CommandType.StoredProcedure);
                sp.Parameters.Add(new TurboDBParameter("@m", "sp"));
                sp.Parameters.Add(new TurboDBParameter("@n", 2));
                sp.ExecuteNonQuery();
                Assert.Equal("text,1;sp,2", QueryTests.Rows(connection, "SELECT * FROM Journal"));
            }
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TurboDBCommand sp = new TurboDBCommand("AddLog", connection, CommandType.StoredProcedure);
                // DeriveParameters fills sp.Parameters from the stored declaration, and the
                // entries are then found by name without the '@'.
                TurboDBCommand.DeriveParameters(sp);
                sp.Parameters["m"].Value = "derived";
                sp.Parameters["n"].Value = 3;
                sp.ExecuteNonQuery();
                Assert.Equal("text,1;sp,2;derived,3", QueryTests.Rows(connection, "SELECT * FROM Journal"));
                connection.CompressDatabase();
                sp.Dispose();
                TempDb.Execute(connection, "DROP PROCEDURE AddLog");
                // After the drop, AddLog is no longer recognised, so CALL fails as an unexpected
                // token.
                Assert.Throws<TurboDBUnexpectedTokenError>(() => TempDb.Execute(connection, "CALL AddLog('x', 1)"));
            }
        }

        [Fact]
        public void ClrRoutinesOfAnAssemblyBesideTheDatabase()
        {
            string path = TempDb.Create();
            File.Copy(typeof(ClrRoutines).Assembly.Location, Path.Combine(Path.GetDirectoryName(path), "Tests.dll"));
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, "CREATE FUNCTION Twice(@x Integer) RETURNS Integer AS EXTERNAL NAME [Tests.ClrRoutines].Twice, Tests");
                TempDb.Execute(connection, "CREATE FUNCTION Greet(@s WChar(20)) RETURNS WChar(40) AS EXTERNAL NAME [Tests.ClrRoutines].Greet, Tests");
                // The aggregate names only a class; ClrLongest supplies Init, Accumulate and
                // Terminate.
                TempDb.Execute(connection, "CREATE AGGREGATE Longest(@s WChar(20)) RETURNS WChar(20) AS EXTERNAL NAME [Tests.ClrLongest], Tests");
                TempDb.Execute(connection, "CREATE PROCEDURE Write(@p WChar(200), @t WChar(20)) AS EXTERNAL NAME [Tests.ClrRoutines].Write, Tests");
                TempDb.Execute(connection, "CREATE TABLE Word (G Integer, W WChar(20))");
                // Words beginning with 'a' go to group 1 and "xyz" to group 2, so Longest yields
                // "abcd" for group 1 and "xyz" for group 2.
                foreach (string w in new[] { "ab", "abcd", "abc", "xyz" })
                    Scalar(connection, "INSERT INTO Word VALUES(@g, @w)", new TurboDBParameter("@g", w[0] == 'a' ? 1 : 2), new TurboDBParameter("@w", w));
            }
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                Assert.Equal(42L, Convert.ToInt64(Scalar(connection, "SELECT Twice(@x)", new TurboDBParameter("@x", 21))));
                Assert.Equal("Hello Ann", Scalar(connection, "SELECT Greet(@x)", new TurboDBParameter("@x", "Ann")));
                Assert.Equal("1,abcd;2,xyz", QueryTests.Rows(connection, "SELECT G, Longest(W) FROM Word GROUP BY G"));
                string file = path + ".txt";
                // The procedure writes 'done' into a file beside the database, which is then read
                // back.
                Scalar(connection, "CALL Write(@p, 'done')", new TurboDBParameter("@p", file));
                Assert.Equal("done", File.ReadAllText(file));
            }
        }

        /// <summary>
        /// CREATE accepts each declaration; the mismatch surfaces only when Half is called, as the
        /// inner exception. The cases are a Float parameter against Twice's long, a method Half
        /// that ClrRoutines lacks, and a class Tests.Nothing that does not exist.
        /// </summary>
        [Theory]
        [InlineData("CREATE FUNCTION Half(@x Float) RETURNS Integer AS EXTERNAL NAME [Tests.ClrRoutines].Twice, Tests", "Parameter 'x' of the external CLR method 'Tests.ClrRoutines.Twice' has not the required type 'Double'.")]
        [InlineData("CREATE FUNCTION Half(@x Integer) RETURNS Integer AS EXTERNAL NAME [Tests.ClrRoutines].Half, Tests", "External CLR method 'Half' not found in class 'Tests.ClrRoutines' or not a unique static public function.")]
        [InlineData("CREATE FUNCTION Half(@x Integer) RETURNS Integer AS EXTERNAL NAME [Tests.Nothing].Half, Tests", "External CLR class 'Tests.Nothing' for user-defined function 'Half' not found in assembly 'Tests'.")]
        public void ClrFunctionMustMatchItsDeclaration(string create, string message)
        {
            string path = TempDb.Create();
            File.Copy(typeof(ClrRoutines).Assembly.Location, Path.Combine(Path.GetDirectoryName(path), "Tests.dll"));
            using (TurboDBConnection connection = TempDb.Open(path))
            {
                TempDb.Execute(connection, create);
                Exception x = Assert.Throws<TurboDBException>(() => Scalar(connection, "SELECT Half(@x)", new TurboDBParameter("@x", 1)));
                Assert.Equal(message, x.InnerException.Message);
            }
        }

        [Fact]
        public void FunctionOverRowsAndItsDrop()
        {
            using (TurboDBConnection connection = QueryTests.Persons())
            {
                TempDb.Execute(connection, "CREATE FUNCTION Older(@age Integer, @by Integer) RETURNS Integer RETURN @age + @by");
                // Among the rows QueryTests.Persons supplies, only Anna gives Older(Age, 5) below
                // 40, namely 35.
                Assert.Equal("Anna,35", QueryTests.Rows(connection, "SELECT FullName, Older(Age, @y) FROM Person WHERE Older(Age, @y) < 40", new TurboDBParameter("@y", 5)));
                TempDb.Execute(connection, "DROP FUNCTION Older");
                // A dropped function no longer parses as a call, and dropping it again reports it
                // as not found.
                Assert.Throws<TurboDBUnexpectedTokenError>(() => QueryTests.Rows(connection, "SELECT Older(Age, 1) FROM Person"));
                Assert.Equal("User-defined routine 'Older' not found.", Assert.Throws<TurboDBException>(() => TempDb.Execute(connection, "DROP FUNCTION Older")).Message);
                // CREATE accepts the procedure containing RETURN; it is refused only when called.
                TempDb.Execute(connection, "CREATE PROCEDURE P() AS BEGIN RETURN 1 END");
                Assert.Equal("RETURN can only be called within functions.", Assert.Throws<TurboDBException>(() => TempDb.Execute(connection, "CALL P()")).Message);
            }
        }

        [Fact]
        public void ProcedureReturnsTheRowsOfItsSelect()
        {
            using (TurboDBConnection connection = QueryTests.Persons())
            {
                TempDb.Execute(connection, "CREATE PROCEDURE Adults(@min Integer) AS BEGIN SELECT FullName FROM Person WHERE Age >= @min ORDER BY FullName END");
                Assert.Equal("Bert;Carl", QueryTests.Rows(connection, "CALL Adults(@m)", new TurboDBParameter("@m", 35)));
                TurboDBCommand sp = new TurboDBCommand("Adults", connection, CommandType.StoredProcedure);
                // Here the parameter name is given without '@'. ExecuteScalar returns the first
                // ordered row, which with a minimum of 40 is Bert.
                sp.Parameters.Add(new TurboDBParameter("min", 40));
                Assert.Equal("Bert", sp.ExecuteScalar());
            }
        }
    }
}
