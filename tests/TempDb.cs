using System;
using System.IO;
using Fenviria.TurboDBManaged;

namespace Tests
{
    /// <summary>Test helper: databases in a temporary folder, opened behind the licence check.</summary>
    internal static class TempDb
    {
        public static string NewPath()
        {
            // A fresh folder per database, so tests share no files and Tests.dll can be copied
            // beside each one.
            string dir = Path.Combine(Path.GetTempPath(), "turbodb-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "test.tdbd");
        }

        public static string Create()
        {
            string path = NewPath();
            new TurboDBConnection(path).CreateDatabase();
            return path;
        }

        public static TurboDBConnection Open(string path)
        {
            Licence.Pass();
            TurboDBConnection connection = new TurboDBConnection(path);
            // Lets a second connection open the same file.
            connection.Exclusive = false;
            connection.Open();
            return connection;
        }

        public static int Execute(TurboDBConnection connection, string sql)
        {
            return new TurboDBCommand(sql, connection).ExecuteNonQuery();
        }
    }
}
