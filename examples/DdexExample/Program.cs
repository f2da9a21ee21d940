/*
 * Plays the host's part for the TurboDB DDEX plug-in from the console. It creates the plug-in's
 * connection support by type name and pairs it with a TurboDBConnection in a DataConnection. It
 * then asks the support for each service in turn and prints the data source information, the
 * object and view documents, identifier conversions and native-type mappings. Next, the connection
 * string is passed through the plug-in's connection page, shown in a dialog that closes itself.
 * Finally, a fresh connection is opened with the resulting string as a test.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Fenviria.TurboDBManaged;
using Microsoft.VisualStudio.Data;
using Microsoft.VisualStudio.Data.AdoDotNet;

namespace DdexExample
{
    /// <summary>
    /// Does Visual Studio's part for the DDEX plug-in: creates its classes by name, sites the
    /// connection support on a connection, asks for its services, converts identifiers, maps
    /// native types and shows the connection page.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// {0} takes the class name, so Create("TurboDBDataConnectionSupport") resolves
        /// "Fenviria.TurboDBManaged.Ddex.TurboDBDataConnectionSupport,
        /// Fenviria.TurboDBManaged.Ddex".
        /// </summary>
        private const string Plugin = "Fenviria.TurboDBManaged.Ddex.{0}, Fenviria.TurboDBManaged.Ddex";

        [STAThread]
        private static void Main(string[] args)
        {
            // With no argument, the data source defaults to DdexExample.tdbd in the temp folder.
            string dataSource = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "DdexExample.tdbd");
            DataConnectionSupport support = (DataConnectionSupport)Create("TurboDBDataConnectionSupport");
            DataConnection connection = new DataConnection(new TurboDBConnection(dataSource), support);
            // The cast requires the plug-in's support class to derive from
            // AdoDotNetConnectionSupport; otherwise it throws InvalidCastException.
            Console.WriteLine("Provider: " + ((AdoDotNetConnectionSupport)support).ProviderInvariantName);

            // AdoDotNetConnectionSupport creates this object on the first request and returns the
            // same one afterwards; its indexer looks up a property by name.
            DataSourceInformation information = (DataSourceInformation)support.GetService(typeof(DataSourceInformation));
            Console.WriteLine("Data source: {0}, identifiers quoted {1}name{2}", information["DataSourceName"], information["IdentifierOpenQuote"], information["IdentifierCloseQuote"]);
            XmlDocument objects = ((DataObjectSupport)support.GetService(typeof(DataObjectSupport))).Document;
            // Each Type element under /DataObjectSupport/Types is printed with its name and
            // collection attributes.
            foreach (XmlElement type in objects.SelectNodes("/DataObjectSupport/Types/Type"))
                Console.WriteLine("Object type {0}: schema collection {1}", type.GetAttribute("name"), type.GetAttribute("collection"));
            XmlDocument views = ((DataViewSupport)support.GetService(typeof(DataViewSupport))).Document;
            // Counts the StaticNode children of each view's ConnectionNode, which the output calls
            // folders.
            foreach (XmlElement view in views.SelectNodes("//DataView"))
                Console.WriteLine("Data view {0}: {1} folders", view.GetAttribute("name"), view.SelectNodes("ConnectionNode/StaticNode").Count);

            DataObjectIdentifierResolver resolver = (DataObjectIdentifierResolver)support.GetService(typeof(DataObjectIdentifierResolver));
            DataObjectIdentifierConverter converter = (DataObjectIdentifierConverter)support.GetService(typeof(DataObjectIdentifierConverter));
            // Only the last two parts of the column identifier are given; the resolver expands
            // them, and the printed Length shows how many parts result.
            object[] column = resolver.ExpandIdentifier("Column", new object[] { "Order Items", "Price" });
            string text = converter.ConvertToString("Column", column, true);
            // ConvertToArray parses the formatted text back, so the two printed forms can be
            // compared.
            Console.WriteLine("Column identifier: {0} parts, formatted {1}, unformatted {2}", column.Length, text, string.Join(" | ", converter.ConvertToArray("Column", text)));
            // Leading parts are passed as null, so only the procedure's own name is set.
            Console.WriteLine("Stored procedure: " + converter.ConvertToString("StoredProcedure", new object[] { null, null, "Clean Up" }, true));

            // The mapper's type comes from the ConceptMapper type attribute; a missing attribute
            // makes .Value throw NullReferenceException, and an unknown type makes Type.GetType
            // throw.
            AdoDotNetObjectConceptMapper mapper = (AdoDotNetObjectConceptMapper)Activator.CreateInstance(Type.GetType(objects.SelectSingleNode("/DataObjectSupport/ConceptMapper/@type").Value, true));
            // The site must be set before mapping, because the base class reads DataTypes through
            // Site.Connection.GetSchema.
            mapper.Site = connection;
            foreach (string nativeType in new[] { "Integer", "WideString", "DateTime", "Blob" })
                Console.WriteLine("Native type {0}: DbType {1}, {2}, provider type {3}", nativeType,
                    mapper.MapNativeTypeToConcept("DbType", nativeType), mapper.MapNativeTypeToConcept("FrameworkType", nativeType), mapper.MapNativeTypeToConcept("ProviderType", nativeType));

            // The connection page: the connection's properties go in and come back out.
            DataConnectionProperties properties = new DataConnectionProperties();
            properties.Parse(connection.Connection.ConnectionString);
            Console.WriteLine("Connection string in:  " + properties.ToFullString());
            DataConnectionUIControl page = (DataConnectionUIControl)Create("TurboDBConnectionUIControl");
            // Initialize must come before LoadProperties, so the page has the properties object to
            // fill its controls from.
            page.Initialize(properties);
            page.LoadProperties();
            using (Form dialog = new Form { Text = "Add Connection", AutoSize = true })
            {
                // Placed below the page at its right edge; DialogResult.OK makes a click close the
                // modal dialog.
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Top = page.Height, Left = page.Width - 80 };
                dialog.Controls.Add(page);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                // Without a user the dialog closes itself after ten seconds.
                Timer close = new Timer { Interval = 10000 };
                // The timer clicks OK, so an unattended run ends the same way a user's
                // confirmation would.
                close.Tick += delegate { ok.PerformClick(); };
                close.Start();
                dialog.ShowDialog();
                close.Dispose();
            }
            Console.WriteLine("Connection string out: " + properties.ToFullString());

            // Test connection, as the host's dialog does it.
            try
            {
                // A new connection is used rather than the DataConnection's; the using block
                // disposes it once Open returns or throws.
                using (TurboDBConnection test = new TurboDBConnection { ConnectionString = properties.ToFullString() })
                    test.Open();
                Console.WriteLine("Test connection succeeded.");
            }
            catch (Exception x)
            {
                // Any exception is printed and then swallowed, so the program still ends normally.
                Console.WriteLine("Test connection failed: " + x.Message);
            }
        }

        private static object Create(string className)
        {
            // The throwOnError argument makes an unknown type fail here; the type also needs a
            // public parameterless constructor.
            return Activator.CreateInstance(Type.GetType(string.Format(Plugin, className), true));
        }
    }
}
