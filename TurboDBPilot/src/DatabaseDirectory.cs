using System;
using System.Collections.Generic;
using TurboDBPilot;
using System.Xml;

namespace TurboDBPilot
{
  /// <summary>
  /// A class to hold the personalization of the database access tools.
  /// Tables, commands, and possible other database file access tools can be saved
  /// in this object, and then persisted and loaded with XML serialization.
  /// DatabaseDirectory.documentTag is the root element of the document.
  /// </summary>
  public class DatabaseDirectory
  {
    /// <summary>
    /// Element and attribute names shared by every class that reads or writes the directory XML, so
    /// a change here must keep older saved files readable.
    /// </summary>
    public static string documentTag = "turboDBDirectory";
    public static string databaseTag = "database";
    public static string dataSourceTag = "datasource";
    public static string tablesTag = "tables";
    public static string commandsTag = "commands";
    public static string tableTag = "table";
    public static string commandTag = "command";
    public static string textTag = "text";
    public static string nameTag = "name";
    public static string parametersTag = "parameters";
    public static string parameterTag = "parameter";
    public static string directionTag = "direction";
    public static string dataTypeTag = "datatype";

    public List<Database> databases = new List<Database>();

    public DatabaseDirectory()
    {
    }

    /// <summary>
    /// Loads only the database elements directly under the root; any other child element is
    /// skipped, and an empty root gives an empty list.
    /// </summary>
    public DatabaseDirectory(XmlDocument xml)
    {
      // Compares against a literal rather than documentTag, so renaming documentTag alone would
      // make CreateXml output fail this check.
      if (!xml.DocumentElement.Name.Equals("turboDBDirectory", StringComparison.InvariantCultureIgnoreCase))
        throw new Exception("XML document needs root element turboDBDirectory.");
      for (XmlNode dbNode = xml.DocumentElement.FirstChild; dbNode != null; dbNode = dbNode.NextSibling)
        // Look for database tags.
        if (dbNode.Name.Equals(databaseTag, StringComparison.InvariantCultureIgnoreCase))
          databases.Add(new Database((XmlElement)dbNode));
    }

    public void Clear()
    {
      databases.Clear();
    }

    /// <summary>
    /// Matches ignoring case and returns the first match, or null when none matches; a database
    /// whose dataSource is null throws here.
    /// </summary>
    public Database FindDatabaseByDataSource(string dataSource)
    {
      return databases.Find(delegate(Database db) { return db.dataSource.Equals(dataSource, StringComparison.InvariantCultureIgnoreCase); });
    }

    public XmlDocument CreateXml()
    {
      XmlDocument document = new XmlDocument();
      // The root element must be appended before any database, since each database writes itself
      // under DocumentElement.
      document.AppendChild(document.CreateElement(documentTag));
      foreach (Database db in databases)
        db.CreateXml(document, document.DocumentElement);
      return document;
    }


  }
}
