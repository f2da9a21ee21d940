/*
 * Base for named explorer entries that serialize themselves as XML under a given parent node.
 */
using System.Xml;

namespace TurboDBPilot
{
  public abstract class DirectoryItem
  {
    public string Name;

    public DirectoryItem()
    {
    }
    public DirectoryItem(string name)
    {
      Name = name;
    }

    /// <summary>
    /// False unless overridden; Database returns true.
    /// </summary>
    public virtual bool CanRename
    {
      get
      {
        return false;
      }
    }
    
    public abstract void CreateXml(XmlDocument document, XmlNode parentNode);
  }
}
