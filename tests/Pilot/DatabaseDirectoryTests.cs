/*
 * Checks the explorer's XML directory through DatabaseDirectory. A fixed two-database document is
 * loaded and saved back, searched by data source, and rejected for a wrong root or a wrong
 * database child. The last test runs the assembly's entry point on a file and then reloads it.
 * Each test parses fresh text or a fresh file, so no state passes between tests.
 */
using System;
using System.IO;
using System.Xml;
using TurboDBPilot;
using Xunit;

namespace Tests
{
    public class DatabaseDirectoryTests
    {
        /// <summary>
        /// Written exactly as saving emits it, including attribute order and self-closed empty
        /// elements, because the round-trip test compares the two strings. Stock's empty tables
        /// element must also come back, since saving always writes it.
        /// </summary>
        const string directoryXml =
            "<turboDBDirectory>" +
            "<database name=\"Sales\" datasource=\"C:\\Data\\Sales.dat\"><tables><table name=\"Customers\" /><table name=\"Orders\" /></tables><commands>" +
            "<command name=\"CustomerById\"><text>SELECT * FROM Customers WHERE Id = :Id</text><parameters>" +
            "<parameter name=\"Id\" direction=\"Input\" datatype=\"Int32\" />" +
            "<parameter name=\"Count\" direction=\"Output\" datatype=\"Int64\" />" +
            "</parameters></command>" +
            "<command name=\"AllOrders\"><text>SELECT * FROM Orders</text><parameters /></command>" +
            "</commands></database>" +
            "<database name=\"Stock\" datasource=\"C:\\Data\\Stock.dat\"><tables /><commands>" +
            "<command name=\"SetAmount\"><text>UPDATE Items SET Amount = :Amount</text><parameters>" +
            "<parameter name=\"Amount\" direction=\"Input\" datatype=\"Double\" />" +
            "</parameters></command>" +
            "</commands></database>" +
            "</turboDBDirectory>";

        static DatabaseDirectory Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return new DatabaseDirectory(document);
        }

        [Fact]
        public void LoadAndSaveKeepsTheFile()
        {
            // Any difference in attribute order, whitespace or empty-element form fails this
            // comparison.
            Assert.Equal(directoryXml, Load(directoryXml).CreateXml().OuterXml);
        }

        [Fact]
        public void FindDatabaseByDataSourceIgnoresCase()
        {
            DatabaseDirectory directory = Load(directoryXml);
            // The lookup ignores case, and an unknown source gives null rather than throwing.
            Assert.Equal("Stock", directory.FindDatabaseByDataSource("c:\\data\\STOCK.DAT").Name);
            Assert.Null(directory.FindDatabaseByDataSource("C:\\Data\\Unknown.dat"));
        }

        [Fact]
        public void OtherRootElementThrows()
        {
            Exception e = Assert.Throws<Exception>(() => Load("<directory />"));
            Assert.Equal("XML document needs root element turboDBDirectory.", e.Message);
        }

        [Fact]
        public void DatabaseChildOtherThanTablesAndCommandsThrows()
        {
            Exception e = Assert.Throws<Exception>(() => Load("<turboDBDirectory><database name=\"Sales\" datasource=\"Sales.dat\"><views /></database></turboDBDirectory>"));
            Assert.Equal("database tag requires children tables and commands.", e.Message);
        }

        [Fact]
        public void StartAddsANewDataSourceOnce()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, directoryXml);
            try
            {
                // Calls the program's entry point by reflection with the directory file and a data
                // source; each call must return 0.
                Func<string[], object> main = args => typeof(DatabaseDirectory).Assembly.EntryPoint.Invoke(null, new object[] { args });
                string dataSource = Path.Combine(Path.GetTempPath(), "Orders.dat");
                Assert.Equal(0, main(new[] { file, dataSource }));
                // The same source in upper case, plus an extra argument, must not add a second
                // entry. The added database is named after the file without its extension and
                // keeps the first spelling.
                Assert.Equal(0, main(new[] { file, dataSource.ToUpperInvariant(), "Other" }));
                XmlDocument xml = new XmlDocument();
                xml.Load(file);
                DatabaseDirectory directory = new DatabaseDirectory(xml);
                // Two databases come from the text, and the first call adds the third.
                Assert.Equal(3, directory.databases.Count);
                Assert.Equal("Orders", directory.databases[2].Name);
                Assert.Equal(dataSource, directory.databases[2].dataSource);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
