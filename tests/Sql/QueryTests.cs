/*
 * Tests the TurboDB managed provider's SQL engine by running statements against fresh temporary
 * databases and comparing the results, rendered as text, with expected strings. The scalar theory
 * binds five fixed parameters to every expression. The query theory runs against a four-person
 * fixture built by Persons, whose output Rows flattens into one string. The remaining facts build
 * their own small tables to check ordering by an aggregate, computed columns, auto-increment ids
 * and typed reader access with schema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class QueryTests
    {
        [Theory]
        [InlineData("SELECT @a + @b * 2 - 1", "6")]
        [InlineData("SELECT @b / 2 + @b DIV 2 + @b % 2", "3.5")]
        [InlineData("SELECT -@b", "-3")]
        [InlineData("SELECT 1e2", "100")]
        [InlineData("SELECT 'it''s' || @s", "it'sabc")]
        [InlineData("SELECT Upper(@s) + Lower('X')", "ABCx")]
        [InlineData("SELECT Length(@s) + Ascii(@s)", "100")]
        [InlineData("SELECT SubString(@s FROM 2 FOR 1) || Trim(LEADING 'a' FROM @s) || LeftStr(@s, 1)", "bbca")]
        [InlineData("SELECT Round(@f, 1) + Floor(@f) + Int(-@f)", "2.8")]
        [InlineData("SELECT Exchange(@s, 'b', 'x') || FillStr(@s, '.', 5) || NTimes(@s, 2)", "axcabc..abcabc")]
        [InlineData("SELECT DateStr(MakeDate(2024, 2, 28) + 2)", "2024-03-01")]
        [InlineData("SELECT DatetimeStr(TIMESTAMP '2024-05-06 13:05:07', 3)", "2024-05-06 13:05:07")]
        [InlineData("SELECT EXTRACT(YEAR FROM @d) * 100 + EXTRACT(MONTH FROM @d)", "202405")]
        [InlineData("SELECT EXTRACT(WEEKDAYNAME FROM @d)", "Monday")]
        [InlineData("SELECT CASE WHEN @a > 1 THEN 'big' ELSE 'small' END", "small")]
        [InlineData("SELECT CASE @a WHEN 2 THEN 'two' END", "")]
        [InlineData("SELECT CAST('12' AS INTEGER) + CAST(@f AS INTEGER)", "15")]
        [InlineData("SELECT NULLIF(@a, 1)", "")]
        [InlineData("SELECT Upper(NULL)", "")]
        [InlineData("SELECT '3' * @b", "9")]
        [InlineData("SELECT '2' * '3'", "6")]
        public void ScalarExpressionsAndFunctions(string sql, string expected)
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TurboDBCommand command = new TurboDBCommand(sql, connection);
                command.Parameters.Add(new TurboDBParameter("@a", 1));
                command.Parameters.Add(new TurboDBParameter("@b", 3));
                command.Parameters.Add(new TurboDBParameter("@s", "abc"));
                command.Parameters.Add(new TurboDBParameter("@f", 2.75));
                command.Parameters.Add(new TurboDBParameter("@d", new DateTime(2024, 5, 6)));
                // The invariant culture keeps the decimal point as '.' whatever the machine
                // culture is. Convert.ToString turns both null and DBNull into "", which is how
                // the NULL cases match "".
                Assert.Equal(expected, Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Builds the shared fixture. Dora has a NULL age and lives in Köln, which has no Town row.
        /// Trier is a town with no person. The caller owns the returned connection and must dispose
        /// it.
        /// </summary>
        internal static TurboDBConnection Persons()
        {
            TurboDBConnection connection = TempDb.Open(TempDb.Create());
            TempDb.Execute(connection, "CREATE TABLE Person (FullName WChar(20), Age Integer, City WChar(20))");
            TempDb.Execute(connection, "CREATE TABLE Town (Title WChar(20), Land WChar(20))");
            // Each row is "name,age,city". An empty age field stands for NULL.
            foreach (string row in new[] { "Anna,30,Bonn", "Bert,40,Ulm", "Carl,40,Bonn", "Dora,,Köln" })
            {
                string[] f = row.Split(',');
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Person VALUES(@n, @a, @c)", connection);
                insert.Parameters.Add(new TurboDBParameter("@n", f[0]));
                // The parameter is created with an explicit Integer type so that it still has a
                // type when its value is DBNull. Non-empty ages are parsed to int.
                insert.Parameters.Add(new TurboDBParameter("@a", TurboDBType.Integer) { Value = f[1] == "" ? (object)DBNull.Value : int.Parse(f[1]) });
                insert.Parameters.Add(new TurboDBParameter("@c", f[2]));
                insert.ExecuteNonQuery();
            }
            foreach (string row in new[] { "Bonn,NRW", "Ulm,BW", "Trier,RP" })
            {
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Town VALUES(@t, @l)", connection);
                insert.Parameters.Add(new TurboDBParameter("@t", row.Split(',')[0]));
                insert.Parameters.Add(new TurboDBParameter("@l", row.Split(',')[1]));
                insert.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Flattens a result set into one string: fields joined by ',' and rows by ';'. A statement
        /// that returns no rows, such as an INSERT, yields "". Each value is formatted by its own
        /// ToString, so DBNull appears as an empty field and numbers follow the current culture.
        /// </summary>
        internal static string Rows(TurboDBConnection connection, string sql, params TurboDBParameter[] parameters)
        {
            List<string> rows = new List<string>();
            TurboDBCommand command = new TurboDBCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            using (TurboDBDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(string.Join(",", values));
                }
            return string.Join(";", rows);
        }

        [Theory]
        [InlineData("SELECT FullName FROM Person WHERE Age = @x ORDER BY FullName", "Bert;Carl")]
        [InlineData("SELECT FullName FROM Person WHERE Age < @x OR Age > @x", "Anna")]
        [InlineData("SELECT FullName FROM Person WHERE FullName LIKE @p", "Bert")]
        [InlineData("SELECT FullName FROM Person WHERE FullName NOT LIKE '%a' ORDER BY FullName", "Bert;Carl")]
        [InlineData("SELECT FullName FROM Person WHERE Age BETWEEN 35 AND @x ORDER BY FullName DESC", "Carl;Bert")]
        [InlineData("SELECT FullName FROM Person WHERE City NOT IN ('Bonn', 'Ulm')", "Dora")]
        [InlineData("SELECT FullName FROM Person WHERE NOT (Age IS NULL OR Age = @x)", "Anna")]
        [InlineData("SELECT FullName FROM Person WHERE EXISTS (SELECT * FROM Town WHERE Title = City AND Land = 'BW')", "Bert")]
        [InlineData("SELECT FullName FROM Person WHERE Age IN (SELECT Age FROM Person WHERE Age < @x)", "Anna")]
        [InlineData("SELECT FullName FROM Person WHERE Age > ANY (SELECT Age FROM Person) ORDER BY FullName", "Bert;Carl")]
        [InlineData("SELECT FullName FROM Person WHERE City IN (SELECT Land AS Title FROM Town)", "")]
        [InlineData("SELECT FullName FROM Person WHERE Age >= ALL (SELECT Age FROM Person WHERE Age IS NOT NULL) ORDER BY FullName", "Bert;Carl")]
        [InlineData("SELECT FullName FROM Person WHERE Age = (SELECT Min(Age) FROM Person)", "Anna")]
        [InlineData("SELECT p.FullName FROM Person p WHERE p.Age > (SELECT Avg(q.Age) FROM Person q WHERE q.City = p.City)", "Carl")]
        [InlineData("SELECT City, Count(*), Sum(Age), Max(Age) FROM Person GROUP BY City HAVING Count(*) > 1", "Bonn,2,70,40")]
        [InlineData("SELECT Avg(Age), Min(Age), Count(Age), Max2(Age), Round(StdDev(Age), 3) FROM Person", "36.6666666666667,30,3,40,4.714")]
        [InlineData("SELECT FullName, Land FROM Person JOIN Town ON City = Title ORDER BY FullName", "Anna,NRW;Bert,BW;Carl,NRW")]
        [InlineData("SELECT FullName, Land FROM Person LEFT OUTER JOIN Town ON City = Title WHERE FullName = 'Dora'", "Dora,")]
        [InlineData("SELECT Title, FullName FROM Person RIGHT JOIN Town ON City = Title WHERE Land = 'RP'", "Trier,")]
        [InlineData("SELECT Count(*) FROM Person, Town", "12")]
        [InlineData("SELECT City FROM Person UNION SELECT Title FROM Town", "Bonn;Ulm;Köln;Trier")]
        [InlineData("SELECT City FROM Person UNION ALL SELECT Title FROM Town", "Bonn;Ulm;Bonn;Köln;Bonn;Ulm;Trier")]
        [InlineData("SELECT City FROM Person INTERSECT SELECT Title FROM Town", "Bonn;Ulm")]
        [InlineData("SELECT City FROM Person INTERSECT ALL SELECT Title FROM Town", "Bonn;Ulm;Bonn")]
        [InlineData("SELECT City FROM Person EXCEPT SELECT Title FROM Town", "Köln")]
        [InlineData("SELECT TOP 2 FullName FROM Person ORDER BY FullName DESC", "Dora;Carl")]
        [InlineData("SELECT DISTINCT Age FROM Person WHERE Age IS NOT NULL ORDER BY Age", "30;40")]
        [InlineData("SELECT -Age FROM Person WHERE Age < @x", "-30")]
        [InlineData("SELECT FullName FROM Person WHERE Age NOT BETWEEN 35 AND @x", "Anna")]
        [InlineData("SELECT FullName -- name\nFROM Person WHERE Age < @x", "Anna")]
        [InlineData("SELECT FullName FROM Person WHERE (CASE WHEN (Age > 35) THEN 1 ELSE 0 END) = 1 ORDER BY FullName", "Bert;Carl")]
        [InlineData("SELECT DISTINCT CAST(Age AS INTEGER) FROM Person ORDER BY 1", ";30;40")]
        [InlineData("SELECT StdDev(Age) FROM Person WHERE Age > @x", "")]
        [InlineData("SELECT FullName, CASE WHEN Age < @x THEN 'young' END FROM Person ORDER BY FullName", "Anna,young;Bert,;Carl,;Dora,")]
        [InlineData("SELECT DISTINCT -CASE WHEN Age < 35 THEN 1000 ELSE 2000 END FROM Person", "-1000;-2000")]
        [InlineData("SELECT FullName FROM Person ORDER BY Upper(FullName) DESC", "Dora;Carl;Bert;Anna")]
        public void Select(string sql, string expected)
        {
            // Both parameters are bound for every case, including cases whose SQL uses neither.
            using (TurboDBConnection connection = Persons())
                Assert.Equal(expected, Rows(connection, sql, new TurboDBParameter("@x", 40), new TurboDBParameter("@p", "B%")));
        }

        /// <summary>
        /// Label b sums to 5 and label a to 7+9=16. Ascending order by the unselected SUM therefore
        /// gives "b;a".
        /// </summary>
        [Fact]
        public void OrderByAnAggregateThatIsNotSelected()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, "CREATE TABLE T (Id Integer NOT NULL, Label WChar(20), Qty Integer)");
                TempDb.Execute(connection, "INSERT INTO T VALUES(1, 'b', 5)");
                TempDb.Execute(connection, "INSERT INTO T VALUES(2, 'a', 7)");
                TempDb.Execute(connection, "INSERT INTO T VALUES(3, 'a', 9)");
                Assert.Equal("b;a", Rows(connection, "SELECT Label FROM T GROUP BY Label ORDER BY SUM(Qty)"));
            }
        }

        /// <summary>
        /// With A=3, "NOT BETWEEN 1 AND 5" is false, giving K=0, and "NOT IN (1, 2)" is true,
        /// giving L=1. Expecting "3,0,1" checks that the NOT in each computed-column definition is
        /// kept.
        /// </summary>
        [Fact]
        public void ComputedColumnsKeepTheirNot()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, "CREATE TABLE T (A Integer, K Integer AS CASE WHEN A NOT BETWEEN 1 AND 5 THEN 1 ELSE 0 END, L Integer AS CASE WHEN A NOT IN (1, 2) THEN 1 ELSE 0 END)");
                TempDb.Execute(connection, "INSERT INTO T (A) VALUES(3)");
                Assert.Equal("3,0,1", Rows(connection, "SELECT A, K, L FROM T"));
            }
        }

        /// <summary>
        /// Each INSERT is run through Rows and must produce no rows. CurrentRecordId(Item) then
        /// reports 2 on both rows, so it gives the last auto-increment value handed out rather than
        /// each row's own Id.
        /// </summary>
        [Fact]
        public void CurrentRecordIdIsTheLastAutoIncValue()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, "CREATE TABLE Item (Id AUTOINC, Title WChar(10))");
                foreach (string title in new[] { "a", "b" })
                    Assert.Equal("", Rows(connection, "INSERT INTO Item (Title) VALUES(@t)", new TurboDBParameter("@t", title)));
                Assert.Equal("1,a,2;2,b,2", Rows(connection, "SELECT Id, Title, CurrentRecordId(Item) FROM Item"));
            }
        }

        /// <summary>
        /// Round-trips one value per column type, then checks the typed getters, the column ordinal
        /// and the schema table.
        /// </summary>
        [Fact]
        public void ReaderGivesTypedValuesAndSchema()
        {
            using (TurboDBConnection connection = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(connection, "CREATE TABLE T (I Integer, B BigInt, S SmallInt, Y Byte, F Float, D Date, W WChar(10), C Char(10), L Boolean, G Guid, M LongVarWChar)");
                Guid g = Guid.NewGuid();
                // The values are ordered to match the columns of T, so value i binds to parameter
                // "@p" + i.
                object[] values = { 5, 5000000000L, (short)7, (byte)8, 1.5, new DateTime(2020, 1, 2), "wide", "ansi", true, g, "memo" };
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO T VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)", connection);
                for (int i = 0; i < values.Length; i++)
                    insert.Parameters.Add(new TurboDBParameter("@p" + i, values[i]));
                Assert.Equal(1, insert.ExecuteNonQuery());
                using (TurboDBDataReader r = new TurboDBCommand("SELECT * FROM T", connection).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(5, r.GetInt32(0));
                    Assert.Equal(5000000000L, r.GetInt64(1));
                    Assert.Equal((short)7, r.GetInt16(2));
                    Assert.Equal((byte)8, r.GetByte(3));
                    Assert.Equal(1.5, r.GetDouble(4));
                    Assert.Equal(new DateTime(2020, 1, 2), r.GetDateTime(5));
                    Assert.Equal("wide|ansi|memo", r.GetString(6) + "|" + r.GetString(7) + "|" + r.GetString(10));
                    Assert.True(r.GetBoolean(8));
                    Assert.Equal(g, r.GetGuid(9));
                    // Ordinals are zero-based, so G, the tenth column, is 9.
                    Assert.Equal(9, r.GetOrdinal("G"));
                    // The table holds one row, so a second Read must return false. The schema
                    // table is read after the rows are used up.
                    Assert.False(r.Read());
                    DataTable schema = r.GetSchemaTable();
                    // Char, WChar and LongVarWChar all map to String.
                    Assert.Equal("I:Int32,B:Int64,S:Int16,Y:Byte,F:Double,D:DateTime,W:String,C:String,L:Boolean,G:Guid,M:String",
                        string.Join(",", Array.ConvertAll(schema.Select(), row => row["ColumnName"] + ":" + ((Type)row["DataType"]).Name)));
                }
                // Assert.Equal compares as object here, so the scalar must be a boxed Int64. An
                // Int32 or Double with the same value would not be equal, which checks that Max
                // over a BigInt column keeps its 64-bit type.
                Assert.Equal(5000000000L, new TurboDBCommand("SELECT Max(B) FROM T", connection).ExecuteScalar());
            }
        }
    }
}
