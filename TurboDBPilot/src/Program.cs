using System;
using System.IO;
using System.Xml;

namespace TurboDBPilot
{
  /// <summary>
  /// Loads the directory file named on the command line (a new, empty directory when the file does
  /// not exist), adds the data source given after it when no database has it yet, lists its
  /// databases with their commands and parameters, and saves it back.
  /// </summary>
  static class Program
  {
    static int Main(string[] args)
    {
      if (args.Length < 1 || args.Length > 3)
      {
        Console.Error.WriteLine("usage: TurboDBPilot.exe <directory file> [<data source> [<name>]]");
        return 1;
      }
      DatabaseDirectory directory = new DatabaseDirectory();
      if (File.Exists(args[0]))
      {
        XmlDocument xml = new XmlDocument();
        xml.Load(args[0]);
        directory = new DatabaseDirectory(xml);
      }
      if (args.Length > 1 && directory.FindDatabaseByDataSource(args[1]) == null)
        directory.databases.Add(new Database(args.Length > 2 ? args[2] : Path.GetFileNameWithoutExtension(args[1]), args[1]));
      foreach (Database db in directory.databases)
      {
        Console.WriteLine(db);
        foreach (Command cmd in db.commands)
        {
          Console.WriteLine("  " + cmd.Name + ": " + cmd.text);
          foreach (Command.Parameter parameter in cmd.parameters)
            Console.WriteLine("    " + parameter.name + " " + parameter.direction + " " + parameter.dataType);
        }
      }
      directory.CreateXml().Save(args[0]);
      return 0;
    }

  }
}
