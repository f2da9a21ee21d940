/*
 * Checks the exceptions raised for bad SQL, broken constraints and a closed connection. A parse
 * failure reports the offending token with a 1-based row and column. Each kind of violated
 * constraint raises the constraint exception, naming that constraint and leaving the table
 * unchanged. Work on a closed connection is refused with fixed messages, and every case builds its
 * own temporary database.
 */
using System;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class ErrorTests
    {
        /// <summary>
        /// SELEKT is reported at its first character; in the CREATE TABLE case, "CREATE TABLE
        /// Person (" takes 21 characters, so Name is reported at column 22.
        /// </summary>
        [Theory]
        [InlineData("SELECT * FROM Account WHERE Amount = = @p0", "'='", 1, 38)]
        [InlineData("SELECT *\r\n  FROM Account\n  WHERE Amount = = @p0", "'='", 3, 16)]
        [InlineData("SELEKT * FROM Account", "'SELEKT'", 1, 1)]
        [InlineData("CREATE TABLE Person (Name WChar(10))", "'Name'", 1, 22)]
        public void ASyntaxErrorTellsTheTokenWithItsRowAndColumn(string sql, string token, int row, int column)
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Account (Owner WChar(10), Amount Integer)");
                // Exec passes 1 as @p0 for the statements that use it.
                TurboDBUnexpectedTokenError x = Assert.Throws<TurboDBUnexpectedTokenError>(() => DdlTests.Exec(c, sql, 1));
                Assert.StartsWith("Unexpected token " + token, x.Message);
                // Row and column stand on a line of their own in the message.
                Assert.Contains(string.Format("\nRow {0}, column {1}\n", row, column), x.Message);
            }
        }

        /// <summary>
        /// Codes 1 and 2 exist and Item holds (1, 1, 1): Id 2 with Code 1 repeats the unique Code,
        /// Code 3 has no Code row, Id 1 with Amount 2 repeats the key, and Id 1 with Amount -1
        /// breaks several rules yet must name Positive.
        /// </summary>
        [Theory]
        [InlineData("Positive", 1, -1, 1)]
        [InlineData("sys_Primary", 1, 2, 2)]
        [InlineData("OneCode", 2, 2, 1)]
        [InlineData("Known", 2, 2, 3)]
        public void AViolatedConstraintRaisesTheConstraintException(string constraint, int id, int amount, int itemCode)
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Code (Code Integer NOT NULL PRIMARY KEY)");
                DdlTests.Exec(c, "CREATE TABLE Item (Id Integer NOT NULL PRIMARY KEY, Amount Integer, Code Integer, " +
                    "CONSTRAINT Positive CHECK (Amount > 0), CONSTRAINT OneCode UNIQUE (Code), CONSTRAINT Known FOREIGN KEY (Code) REFERENCES Code (Code))");
                foreach (int code in new[] { 1, 2 })
                    DdlTests.Exec(c, "INSERT INTO Code VALUES (@p0)", code);
                DdlTests.Exec(c, "INSERT INTO Item VALUES (@p0, @p1, @p2)", 1, 1, 1);
                TurboDBException x = Assert.ThrowsAny<TurboDBException>(() => DdlTests.Exec(c, "INSERT INTO Item VALUES (@p0, @p1, @p2)", id, amount, itemCode));
                Assert.Equal("TurboDBConstraintViolationException", x.GetType().Name);
                Assert.StartsWith("Constraint '" + constraint + "' violated", x.Message);
                // The failed insert leaves only the first row.
                Assert.Equal(new[] { "1|1|1" }, DdlTests.Rows(c, "SELECT * FROM Item"));
            }
        }

        [Fact]
        public void ACommandOnAClosedConnectionIsRefused()
        {
            using (TurboDBConnection c = TempDb.Open(TempDb.Create()))
            {
                DdlTests.Exec(c, "CREATE TABLE Account (Owner WChar(10), Amount Integer)");
                c.Close();
                // Creating the command on the closed connection succeeds; only using it fails, and
                // ExecuteNonQuery, Prepare and BeginTransaction each fail with their own exception
                // type or message.
                using (TurboDBCommand command = DdlTests.Command(c, "DELETE FROM Account"))
                {
                    Assert.Equal("Connection is not open", Assert.Throws<InvalidOperationException>(() => command.ExecuteNonQuery()).Message);
                    Assert.Equal("Connection not available or not open", Assert.Throws<TurboDBException>(() => command.Prepare()).Message);
                }
                Assert.EndsWith("must be open to execute this operation.", Assert.Throws<InvalidOperationException>(() => c.BeginTransaction()).Message);
            }
        }
    }
}
