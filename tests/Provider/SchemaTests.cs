/*
 * Checks GetSchema metadata against a small fresh database built by OpenCompany. That database
 * holds two tables linked by a foreign key, a two-column index, one function and one procedure.
 * The first test walks the MetaDataCollections list and asks for each collection by name, and the
 * theory selects single objects through restriction arrays. Column flattens any returned table
 * into strings, so results compare as comma-joined text. Each test opens and disposes its own
 * connection, so the cases share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class SchemaTests
    {
        [Fact]
        public void EveryListedCollectionIsServed()
        {
            using (TurboDBConnection connection = OpenCompany())
            {
                DataTable collections = connection.GetSchema();
                // The counts line up with the names asserted next: the five general collections
                // take no restriction, Tables, Columns, ForeignKeys, Indexes and Procedures take
                // four, and IndexColumns and ProcedureParameters take five.
                Assert.Equal("0,0,0,0,0,4,4,4,4,5,4,5", string.Join(",", Column(collections, DbMetaDataColumnNames.NumberOfRestrictions)));
                List<string> names = Column(collections, DbMetaDataColumnNames.CollectionName);
                Assert.Equal("MetaDataCollections,DataSourceInformation,Restrictions,DataTypes,ReservedWords,Tables,Columns,ForeignKeys,Indexes,IndexColumns,Procedures,ProcedureParameters", string.Join(",", names));
                // Names from the Restrictions collection are queried too, so a restricted
                // collection absent from the list is still exercised; a name present in both lists
                // is simply queried twice.
                names.AddRange(Column(connection.GetSchema("Restrictions"), "CollectionName"));
                foreach (string name in names)
                    Assert.NotNull(connection.GetSchema(name));
                Assert.Equal("TurboDB Managed", connection.GetSchema("DataSourceInformation").Rows[0]["DataSourceProductName"]);
                Assert.Contains("WideString", Column(connection.GetSchema("DataTypes"), "TypeName"));
                Assert.Contains("SELECT", Column(connection.GetSchema("ReservedWords"), "ReservedWord"));
                // Collection names are matched with exact case here: "Tables" is served but
                // "tables" must be refused.
                Assert.Throws<NotSupportedException>(() => connection.GetSchema("tables"));
            }
        }

        [Theory]
        [InlineData("Tables", null, null, "table_name", "Dept,Staff")]
        [InlineData("Tables", "Staff", null, "table_name", "Staff")]
        [InlineData("Columns", "Staff", null, "column_name", "Id,FullName,Dept")]
        [InlineData("Columns", "Staff", "Dept", "data_type", "String")]
        [InlineData("Columns", "Staff", "Dept", "ordinal_position", "3")]
        [InlineData("Indexes", null, null, "constraint_name", "")]
        [InlineData("Indexes", "Staff", null, "constraint_name", "sys_FKStaffDept,sys_Inr,ByName")]
        [InlineData("Indexes", "Staff", "ByName", "is_unique", "False")]
        [InlineData("IndexColumns", "Staff", "ByName", "column_name", "FullName,Dept")]
        [InlineData("IndexColumns", "Staff", "ByName|Dept", "ordinal_position", "2")]
        [InlineData("ForeignKeys", "Staff", "StaffDept", "referenced_table_name", "Dept")]
        [InlineData("ForeignKeys", "Dept", null, "constraint_name", "")]
        [InlineData("ForeignKeyColumns", "Staff", null, "referenced_column_name", "Code")]
        [InlineData("Procedures", "ListStaff", null, "routine_type", "PROCEDURE")]
        [InlineData("Procedures", "Twice", "PROCEDURE", "routine_name", "")]
        [InlineData("ProcedureParameters", "Twice", null, "data_type", "Integer")]
        [InlineData("ProcedureColumns", "ListStaff", null, "column_name", "Id,FullName")]
        public void RestrictionsSelectTheDatabasesObjects(string collection, string name, string more, string column, string expected)
        {
            // The first two restriction slots stay null and the object name goes third; more adds
            // further slots split at '|', so "ByName|Dept" gives {null, null, "Staff", "ByName",
            // "Dept"}, the five entries IndexColumns takes. An expected "" is met when no row
            // comes back.
            List<string> restrictions = new List<string> { null, null, name };
            if (more != null)
                restrictions.AddRange(more.Split('|'));
            using (TurboDBConnection connection = OpenCompany())
                Assert.Equal(expected, string.Join(",", Column(connection.GetSchema(collection, restrictions.ToArray()), column)));
        }

        /// <summary>
        /// The returned connection is open and the caller owns and disposes it.
        /// </summary>
        private static TurboDBConnection OpenCompany()
        {
            TurboDBConnection connection = TempDb.Open(TempDb.Create());
            TempDb.Execute(connection, "CREATE TABLE Dept (Code Char(4) NOT NULL, Title WChar(30), PRIMARY KEY (Code))");
            TempDb.Execute(connection, "CREATE TABLE Staff (Id AutoInc, FullName WChar(40), Dept Char(4), PRIMARY KEY (Id), CONSTRAINT StaffDept FOREIGN KEY (Dept) REFERENCES Dept (Code))");
            TempDb.Execute(connection, "CREATE INDEX ByName ON Staff (FullName, Dept)");
            TempDb.Execute(connection, "CREATE FUNCTION Twice(@x Integer) RETURNS Integer RETURN @x * 2");
            TempDb.Execute(connection, "CREATE PROCEDURE ListStaff() BEGIN SELECT Id, FullName FROM Staff END");
            return connection;
        }

        private static List<string> Column(DataTable table, string column)
        {
            List<string> values = new List<string>();
            foreach (DataRow row in table.Rows)
                values.Add(Convert.ToString(row[column]));
            return values;
        }
    }
}
