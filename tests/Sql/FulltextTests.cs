/*
 * Builds a three-row table with a full-text index on Body and checks CONTAINS searches, with
 * QueryTests.Rows returning the Nr values joined by ';'. Docs creates the index either before or
 * after the inserts, so one index is kept up during inserts and the other is built from existing
 * rows. Search wraps a condition into a SELECT ordered by Nr and passes the search text as @q.
 */
using System;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class FulltextTests
    {
        static TurboDBConnection Docs(bool indexFirst)
        {
            TurboDBConnection connection = TempDb.Open(TempDb.Create());
            TempDb.Execute(connection, "CREATE TABLE Doc (Nr Integer, Body WChar(100))");
            if (indexFirst)
                TempDb.Execute(connection, "CREATE FULLTEXTINDEX Words ON Doc (Body) DICTIONARY Dict CREATE UPDATE");
            string[] bodies = { "an apple a day", "plum and pear", "apple with pear" };
            for (int i = 0; i < bodies.Length; i++)
                QueryTests.Rows(connection, "INSERT INTO Doc VALUES(@n, @b)", new TurboDBParameter("@n", i + 1), new TurboDBParameter("@b", bodies[i]));
            if (!indexFirst)
                TempDb.Execute(connection, "CREATE FULLTEXTINDEX Words ON Doc (Body) DICTIONARY Dict CREATE UPDATE");
            return connection;
        }

        /// <summary>
        /// The default condition ANDs CONTAINS with Nr &gt; 0; ORing it is an error, as
        /// SearchErrors shows.
        /// </summary>
        static string Search(TurboDBConnection connection, string search, string condition = "Nr > 0 AND CONTAINS(@q IN Doc.*)")
        {
            return QueryTests.Rows(connection, "SELECT Nr FROM Doc WHERE " + condition + " ORDER BY Nr", new TurboDBParameter("@q", search));
        }

        /// <summary>
        /// Words separated by spaces must all occur, '-' excludes, '/' gives alternatives, and '*'
        /// and '?' act as wildcards; "plum/day" matches row 2 by plum and row 1 by day. No match
        /// joins to "".
        /// </summary>
        [Theory]
        [InlineData("apple", "1;3")]
        [InlineData("apple pear", "3")]
        [InlineData("apple -pear", "1")]
        [InlineData("apple day -pear", "1")]
        [InlineData("plum/day", "1;2")]
        [InlineData("ap*", "1;3")]
        [InlineData("p?um", "2")]
        [InlineData("cherry", "")]
        public void ContainsFindsTheRowsOfTheSearch(string search, string expected)
        {
            using (TurboDBConnection connection = Docs(false))
                Assert.Equal(expected, Search(connection, search));
        }

        [Fact]
        public void NotContains()
        {
            using (TurboDBConnection connection = Docs(false))
                Assert.Equal("2", Search(connection, "apple", "NOT CONTAINS(@q IN Doc.*)"));
        }

        [Fact]
        public void IndexFollowsInsertUpdateAndDelete()
        {
            using (TurboDBConnection connection = Docs(true))
            {
                Assert.Equal("1;3", Search(connection, "apple"));
                // Row 1 now reads "cherry" and row 2 is gone, so apple and pear both remain only
                // in row 3.
                QueryTests.Rows(connection, "UPDATE Doc SET Body = @b WHERE Nr = 1", new TurboDBParameter("@b", "cherry"));
                QueryTests.Rows(connection, "DELETE FROM Doc WHERE Nr = 2");
                Assert.Equal("3", Search(connection, "apple"));
                Assert.Equal("1", Search(connection, "cherry"));
                Assert.Equal("3", Search(connection, "pear"));
            }
        }

        /// <summary>
        /// A search may not begin with '-', and '+' is not accepted as an operator; both fail where
        /// a word is expected.
        /// </summary>
        [Theory]
        [InlineData("apple +pear", "Nr > 0 AND CONTAINS(@q IN Doc.*)", "Word expected but '+' found.")]
        [InlineData("-pear", "CONTAINS(@q IN Doc.*)", "Word expected but '-' found.")]
        [InlineData("apple", "Nr = 2 OR CONTAINS(@q IN Doc.*)", "CONTAINS must be ANDed with all other terms in the search-condition.")]
        public void SearchErrors(string search, string condition, string message)
        {
            using (TurboDBConnection connection = Docs(false))
                Assert.Equal(message, Assert.Throws<TurboDBException>(() => Search(connection, search, condition)).Message);
        }

        [Fact]
        public void ContainsNeedsAFulltextIndex()
        {
            using (TurboDBConnection connection = Docs(false))
            {
                // Plain has no full-text index, so CONTAINS on it fails.
                TempDb.Execute(connection, "CREATE TABLE Plain (Body WChar(10))");
                Exception x = Assert.Throws<TurboDBException>(() => QueryTests.Rows(connection, "SELECT * FROM Plain WHERE CONTAINS(@q IN Plain.*)", new TurboDBParameter("@q", "a")));
                Assert.Equal("Table 'Plain' does not have a full-text index.", x.Message);
            }
        }
    }
}
