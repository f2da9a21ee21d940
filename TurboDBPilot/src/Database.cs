using System;
using System.Collections.Generic;
using System.Xml;

namespace TurboDBPilot
{
  /// <summary>
  /// Class to hold a Database object in the explorer.
  /// A database item has the name it is referred to in the explorer, the data source to connect
  /// to, and then a collection of Tables and Commands that can be be performed against it.
  /// </summary>
  public class Database : DirectoryItem
  {
    public string dataSource;
    /// <summary>
    /// Never written by CreateXml nor read back by the XML constructor, so it is not persisted.
    /// </summary>
    public string password;
    public List<Table> tables = new List<Table>();
    public List<Command> commands = new List<Command>();

    public Database(string name, string dataSource)
      : base(name)
    {
      this.dataSource = dataSource;
    }

    /// <summary>
    /// Every child element must be a tables or commands element, otherwise this throws.
    /// </summary>
    public Database(XmlElement element)
    {
      Name = element.GetAttribute(DatabaseDirectory.nameTag);
      dataSource = element.GetAttribute(DatabaseDirectory.dataSourceTag);
      // Deserialize the tables and commands elements.
      for (XmlNode cmdNode = element.FirstChild; cmdNode != null; cmdNode = cmdNode.NextSibling)
      {
        if (cmdNode.Name.Equals(DatabaseDirectory.tablesTag, StringComparison.InvariantCultureIgnoreCase))
          for (XmlNode tableNode = cmdNode.FirstChild; tableNode != null; tableNode = tableNode.NextSibling)
            tables.Add(new Table { Name = ((XmlElement)tableNode).GetAttribute(DatabaseDirectory.nameTag) });
        else if (cmdNode.Name.Equals(DatabaseDirectory.commandsTag, StringComparison.InvariantCultureIgnoreCase))
          for (XmlNode commandNode = cmdNode.FirstChild; commandNode != null; commandNode = commandNode.NextSibling)
            commands.Add(new Command((XmlElement)commandNode, this));
        else
          throw new Exception("database tag requires children tables and commands.");
      }
    }

    public override bool CanRename
    {
      get
      {
        return true;
      }
    }

    public override void CreateXml(XmlDocument document, XmlNode parentNode)
    {
      XmlElement dbNode = document.CreateElement(DatabaseDirectory.databaseTag);
      dbNode.SetAttribute(DatabaseDirectory.nameTag, Name);
      dbNode.SetAttribute(DatabaseDirectory.dataSourceTag, dataSource);
      // The tables and commands elements are always written, even when a list is empty, so the
      // reader sees the expected shape.
      XmlElement tablesNode = document.CreateElement(DatabaseDirectory.tablesTag);
      dbNode.AppendChild(tablesNode);
      foreach (Table table in tables)
        table.CreateXml(document, tablesNode);
      XmlElement commandsNode = document.CreateElement(DatabaseDirectory.commandsTag);
      dbNode.AppendChild(commandsNode);
      foreach (Command cmd in commands)
        cmd.CreateXml(document, commandsNode);
      parentNode.AppendChild(dbNode);
    }

    public override string ToString()
    {
      return Name + " - " + dataSource;
    }

  }
}
