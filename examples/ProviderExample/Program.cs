/*
 * Exercises the TurboDB provider end to end. It deletes any old file at the path, creates a
 * database with a City table, and inserts three rows through one parameterised command. It then
 * prints the towns above 150000 inhabitants, in name order. Any exception's message goes to
 * standard error with exit code 1; success returns 0.
 */
using System;
using System.IO;
using Fenviria.TurboDBManaged;

namespace ProviderExample
{
    /// <summary>
    /// Creates a database with one table, inserts rows with parameters and reads them back.
    /// Usage: ProviderExample [database file]; the default is ProviderExample.tdbd in the temp folder.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ProviderExample.tdbd");
            try
            {
                // Deleting first makes every run start from an empty database.
                if (File.Exists(path))
                    File.Delete(path);
                new TurboDBConnection(path).CreateDatabase();
                Console.WriteLine("Created " + path);
                using (TurboDBConnection connection = new TurboDBConnection(path))
                {
                    connection.Open();
                    new TurboDBCommand("CREATE TABLE City (Town WChar(40), Inhabitants Integer)", connection).ExecuteNonQuery();
                    // The parameters are added once; the loop only replaces their values and runs
                    // the same command again.
                    TurboDBCommand insert = new TurboDBCommand("INSERT INTO City VALUES(@name, @inhabitants)", connection);
                    insert.Parameters.Add(new TurboDBParameter("@name", TurboDBType.WideString));
                    insert.Parameters.Add(new TurboDBParameter("@inhabitants", TurboDBType.Integer));
                    string[] names = { "Ulm", "Linz", "Basel" };
                    int[] inhabitants = { 126000, 207000, 173000 };
                    for (int i = 0; i < names.Length; i++)
                    {
                        insert.Parameters["@name"].Value = names[i];
                        insert.Parameters["@inhabitants"].Value = inhabitants[i];
                        insert.ExecuteNonQuery();
                    }
                    TurboDBCommand select = new TurboDBCommand("SELECT Town, Inhabitants FROM City WHERE Inhabitants > @least ORDER BY Town", connection);
                    // With 150000 as the threshold, Linz (207000) and Basel (173000) pass and Ulm
                    // (126000) does not; ORDER BY Town prints Basel, then Linz.
                    select.Parameters.Add(new TurboDBParameter("@least", 150000));
                    using (TurboDBDataReader reader = select.ExecuteReader())
                        while (reader.Read())
                            Console.WriteLine("{0}: {1}", reader.GetString(0), reader.GetInt32(1));
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is printed; the stack trace is dropped.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
