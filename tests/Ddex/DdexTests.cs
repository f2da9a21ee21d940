/*
 * Drives the data-designer plug-in the way the host does. Connect builds a DataConnection whose
 * support object is created from the plug-in assembly by class name, and the DataConnection
 * constructor sites that support on it before any service is requested. Every service then comes
 * from the support by type through Service. The tests check identifier conversion and resolution,
 * the embedded XML descriptions against the provider's schema collections, and the mapping of
 * native type names.
 */
using System;
using System.Data;
using System.Reflection;
using System.Xml;
using Fenviria.TurboDBManaged;
using Fenviria.TurboDBManaged.Ddex;
using Microsoft.VisualStudio.Data;
using Microsoft.VisualStudio.Data.AdoDotNet;
using Xunit;

namespace Tests
{
    /// <summary>The DDEX plug-in, used as the host uses it: its classes created by name, its services asked for by type.</summary>
    public class DdexTests
    {
        internal static readonly Assembly Plugin = typeof(TurboDBObjectConceptMapper).Assembly;

        /// <summary>
        /// GetType with true throws for a class name the plug-in lacks, so a wrong name fails at
        /// the lookup; Activator then needs a public parameterless constructor.
        /// </summary>
        internal static object Create(string className)
        {
            return Activator.CreateInstance(Plugin.GetType("Fenviria.TurboDBManaged.Ddex." + className, true));
        }

        internal static DataConnection Connect(TurboDBConnection connection)
        {
            return new DataConnection(connection, (DataConnectionSupport)Create("TurboDBDataConnectionSupport"));
        }

        /// <summary>
        /// A service the support does not serve comes back as null, because T is a reference type
        /// here.
        /// </summary>
        private static T Service<T>(DataConnection connection)
        {
            return (T)connection.ConnectionSupport.GetService(typeof(T));
        }

        /// <summary>
        /// Each of the four service types in the loop must come back as the same object on a second
        /// request, while an unrelated type such as string gets null.
        /// </summary>
        [Fact]
        public void ServicesAreServedByTypeOncePerConnection()
        {
            DataConnection connection = Connect(new TurboDBConnection());
            DataConnectionSupport support = connection.ConnectionSupport;

            Assert.Equal("Fenviria.TurboDBManaged", ((AdoDotNetConnectionSupport)support).ProviderInvariantName);
            Assert.Same(support, Service<DataConnectionSupport>(connection));
            Assert.Equal("[", connection.SourceInformation["IdentifierOpenQuote"]);
            Assert.Equal(false, connection.SourceInformation["SchemaSupported"]);
            Assert.Equal("DataObjectSupport", Service<DataObjectSupport>(connection).Document.DocumentElement.Name);
            Assert.Equal("DataViewSupport", Service<DataViewSupport>(connection).Document.DocumentElement.Name);
            foreach (Type type in new[] { typeof(DataViewSupport), typeof(DataObjectSupport), typeof(DataObjectIdentifierResolver), typeof(DataObjectIdentifierConverter) })
                Assert.Same(support.GetService(type), support.GetService(type));
            Assert.Null(support.GetService(typeof(string)));
        }

        /// <summary>
        /// The arguments after expected form the params identifier, so a table is {null, null,
        /// name}. The host joins only the parts that format to non-null, so "[My Table]" shows the
        /// null catalog and schema were dropped. "[Table1]" is not bracketed again, "a]b" becomes
        /// "[a]]b]", and a stored procedure stays bare even when quotes are asked for.
        /// </summary>
        [Theory]
        [InlineData("Table", true, "[My Table]", null, null, "My Table")]
        [InlineData("Table", false, "My Table", null, null, "My Table")]
        [InlineData("Table", true, "[Table1]", null, null, "[Table1]")]
        [InlineData("Column", true, "[T].[a]]b]", null, null, "T", "a]b")]
        [InlineData("StoredProcedure", true, "My Proc", null, null, "My Proc")]
        public void PartsAreQuotedOnceAndStoredProceduresNever(string type, bool withQuotes, string expected, params object[] identifier)
        {
            DataObjectIdentifierConverter converter = Service<DataObjectIdentifierConverter>(Connect(new TurboDBConnection()));

            Assert.Equal(expected, converter.ConvertToString(type, identifier, withQuotes));
        }

        /// <summary>
        /// "[My.Table].[a]]b]" splits only at the dot outside brackets, and the parts are unquoted
        /// to "My.Table" and "a]b". In "T.[C" the bracket never closes, so the parts are "T" and
        /// "[C", and the unclosed part comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData("[My.Table].[a]]b]", "My.Table", "a]b")]
        [InlineData("T.[C", "T", "[C")]
        public void QuotedPartsAreUnquoted(string text, params string[] expected)
        {
            DataObjectIdentifierConverter converter = Service<DataObjectIdentifierConverter>(Connect(new TurboDBConnection()));

            Assert.Equal(expected, converter.ConvertToArray("Column", text));
        }

        /// <summary>
        /// Catalog and schema expand to leading nulls, and contraction drops only those two, so the
        /// index column keeps its third slot as null. An empty type with an empty identifier
        /// round-trips unchanged.
        /// </summary>
        [Theory]
        [InlineData("Column", new object[] { "T", "C" }, new object[] { null, null, "T", "C" }, new object[] { "T", "C" })]
        [InlineData("IndexColumn", new object[] { "I", "C" }, new object[] { null, null, null, "I", "C" }, new object[] { null, "I", "C" })]
        [InlineData("", new object[0], new object[0], new object[0])]
        public void IdentifiersExpandWithoutCatalogAndSchemaAndContractBack(string type, object[] partial, object[] full, object[] contracted)
        {
            DataObjectIdentifierResolver resolver = Service<DataObjectIdentifierResolver>(Connect(new TurboDBConnection()));

            Assert.Equal(full, resolver.ExpandIdentifier(type, partial));
            Assert.Equal(contracted, resolver.ContractIdentifier(type, full));
        }

        [Fact]
        public void UnknownTypesAndOverlongIdentifiersAreRefused()
        {
            DataObjectIdentifierResolver resolver = Service<DataObjectIdentifierResolver>(Connect(new TurboDBConnection()));

            Assert.Throws<NotSupportedException>(() => resolver.ExpandIdentifier("View", new object[] { "V" }));
            Assert.Throws<ArgumentException>(() => resolver.ExpandIdentifier("Table", new object[] { 1, 2, 3, 4 }));
            Assert.Throws<ArgumentException>(() => resolver.ContractIdentifier("Table", new object[] { "T" }));
        }

        [Fact]
        public void EachObjectTypeIsReadFromAProviderCollectionWithTheNamedColumns()
        {
            using (TurboDBConnection turboDB = TempDb.Open(TempDb.Create()))
            {
                TempDb.Execute(turboDB, "CREATE TABLE Person (FullName WChar(40), Age Integer)");
                XmlDocument description = Service<DataObjectSupport>(Connect(turboDB)).Document;

                foreach (XmlElement type in description.SelectNodes("/DataObjectSupport/Types/Type"))
                {
                    // Entries written as "{...}" are placeholders: "{Table}" becomes Person and
                    // any other becomes null, which ADO.NET treats as no restriction. Literal
                    // entries pass as written, and an absent attribute reads as "", which splits
                    // into one empty restriction.
                    string[] restrictions = type.GetAttribute("restrictions").Split(',');
                    for (int i = 0; i < restrictions.Length; i++)
                        if (restrictions[i].StartsWith("{"))
                            restrictions[i] = restrictions[i] == "{Table}" ? "Person" : null;
                    DataTable objects = turboDB.GetSchema(type.GetAttribute("collection"), restrictions);
                    foreach (XmlElement item in type.SelectNodes("Identifier/Part|Properties/Property"))
                        Assert.True(objects.Columns.Contains(item.GetAttribute("itemName")), type.GetAttribute("name") + ": " + item.GetAttribute("itemName"));
                    // A type name without a matching public static field makes GetField return
                    // null, so the test fails here with an exception rather than an inequality.
                    Assert.Equal(type.GetAttribute("name"), Plugin.GetType("Fenviria.TurboDBManaged.Ddex.TurboDBDataObjectTypes").GetField(type.GetAttribute("name")).GetValue(null));
                }
            }
        }

        [Theory]
        [InlineData("VS2005")]
        [InlineData("VS2008")]
        public void DataViewsShowOnlyDescribedTypes(string version)
        {
            XmlDocument description = Service<DataObjectSupport>(Connect(new TurboDBConnection())).Document;
            XmlDocument views = new DataViewSupport("Fenviria.TurboDBManaged.Ddex.TurboDBDataViewSupport" + version, Plugin).Document;

            // ConnectionNode//Selection counts selections at any depth below each connection node,
            // and each one's type must name a Type in the object description.
            XmlNodeList selections = views.SelectNodes("/DataViewSupport/DataViews/DataView/ConnectionNode//Selection");
            Assert.Equal(12, selections.Count);
            foreach (XmlElement selection in selections)
                Assert.NotNull(description.SelectSingleNode("/DataObjectSupport/Types/Type[@name='" + selection.GetAttribute("type") + "']"));
        }

        [Theory]
        [InlineData("Integer", DbType.Int32, typeof(int), (int)TurboDBType.Integer)]
        [InlineData("WideString", DbType.String, typeof(string), (int)TurboDBType.WideString)]
        [InlineData("O'Brien", DbType.Object, typeof(object), -1)]
        public void NativeTypesAreMappedByTheProvidersDataTypes(string nativeType, DbType dbType, Type frameworkType, int providerType)
        {
            DataConnection connection = Connect(new TurboDBConnection());
            // Type.GetType resolves a name without an assembly part only from the calling assembly
            // or the core library, so the attribute must hold a name it can resolve from here.
            string mapperName = Service<DataObjectSupport>(connection).Document.SelectSingleNode("/DataObjectSupport/ConceptMapper/@type").Value;
            AdoDotNetObjectConceptMapper mapper = (AdoDotNetObjectConceptMapper)Activator.CreateInstance(Type.GetType(mapperName, true));
            mapper.Site = connection;

            Assert.Equal(dbType, mapper.MapNativeTypeToConcept("DbType", nativeType));
            Assert.Equal(frameworkType, mapper.MapNativeTypeToConcept("FrameworkType", nativeType));
            Assert.Equal(providerType, mapper.MapNativeTypeToConcept("ProviderType", nativeType));
        }
    }
}
