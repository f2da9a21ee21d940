using System.Xml;

namespace TurboDBPilot
{
  /// <summary>
  /// Class to hold a Table object in the explorer; only its name is kept.
  /// </summary>
  public class Table : DirectoryItem
  {
    public override void CreateXml(XmlDocument document, XmlNode parentNode)
    {
      XmlElement tableNode = document.CreateElement(DatabaseDirectory.tableTag);
      tableNode.SetAttribute(DatabaseDirectory.nameTag, Name);
      parentNode.AppendChild(tableNode);
    }

  }
}
