using System;
using System.Collections.Generic;
using System.Xml;

namespace TurboDBPilot
{
  /// <summary>
  /// Class to hold a Command object in the explorer: a named SQL text with its parameters.
  /// The name is an attribute of the command element, the SQL text is the content of its text
  /// element, and each parameter is a parameter element under its parameters element.
  /// </summary>
  public class Command : DirectoryItem
  {
    /// <summary>
    /// A parameter of the command; direction and data type are kept as the text the file holds.
    /// </summary>
    public class Parameter
    {
      public string name;
      public string direction;
      public string dataType;
    }

    public string text;
    public List<Parameter> parameters = new List<Parameter>();

    /// <summary>
    /// Missing text or parameters elements give an empty text or list; the database is not needed
    /// to read the command.
    /// </summary>
    public Command(XmlElement element, Database database)
    {
      Name = element.GetAttribute(DatabaseDirectory.nameTag);
      XmlElement textNode = element[DatabaseDirectory.textTag];
      text = textNode == null ? "" : textNode.InnerText;
      XmlElement parametersNode = element[DatabaseDirectory.parametersTag];
      if (parametersNode != null)
        foreach (XmlNode paramNode in parametersNode.ChildNodes)
        {
          XmlElement paramElement = (XmlElement)paramNode;
          Parameter parameter = new Parameter();
          parameter.name = paramElement.GetAttribute(DatabaseDirectory.nameTag);
          parameter.direction = paramElement.GetAttribute(DatabaseDirectory.directionTag);
          parameter.dataType = paramElement.GetAttribute(DatabaseDirectory.dataTypeTag);
          parameters.Add(parameter);
        }
    }

    public override void CreateXml(XmlDocument document, XmlNode parentNode)
    {
      XmlElement cmdNode = document.CreateElement(DatabaseDirectory.commandTag);
      cmdNode.SetAttribute(DatabaseDirectory.nameTag, Name);
      XmlElement textNode = document.CreateElement(DatabaseDirectory.textTag);
      textNode.InnerText = text;
      cmdNode.AppendChild(textNode);
      // Like the commands element, a parameters element is always written.
      XmlElement parametersNode = document.CreateElement(DatabaseDirectory.parametersTag);
      cmdNode.AppendChild(parametersNode);
      foreach (Parameter parameter in parameters)
      {
        XmlElement paramNode = document.CreateElement(DatabaseDirectory.parameterTag);
        paramNode.SetAttribute(DatabaseDirectory.nameTag, parameter.name);
        paramNode.SetAttribute(DatabaseDirectory.directionTag, parameter.direction);
        paramNode.SetAttribute(DatabaseDirectory.dataTypeTag, parameter.dataType);
        parametersNode.AppendChild(paramNode);
      }
      parentNode.AppendChild(cmdNode);
    }

  }
}
