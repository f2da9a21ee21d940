/*
 * Checks the process-wide log file. In a new AppDomain, one connection with trace logging opens a
 * database and switches to a second one. Afterwards exactly one TurboDBLog file must exist in the
 * TempDirectory named by the connection string, and it must hold trace lines for both databases.
 * The file must stay locked until CloseLog. Results come back through AppDomain data, since the
 * outer test cannot reach the inner domain's variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenviria.TurboDBManaged;
using Fenviria.Utilities;
using Xunit;

namespace Tests
{
    public class LogTests
    {
        [Fact]
        public void LogGoesToTheDirectoryTheFirstConnectionSetsUntilClosed()
        {
            // The log is one per process, so this runs in a domain of its own, as a fresh program.
            string logDir = Path.GetDirectoryName(TempDb.NewPath());
            AppDomain domain = AppDomain.CreateDomain("log", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("logDir", logDir);
                // DoCallBack runs the static method inside the new domain, where the log state
                // starts fresh.
                domain.DoCallBack(OpenTwoDatabasesWithTracing);
                string[] logs = Directory.GetFiles(logDir, "TurboDBLog*.txt");
                Assert.Single(logs);
                string text = File.ReadAllText(logs[0]);
                // Both Open and ChangeDatabase write a trace line, and both land in the single
                // file.
                Assert.Contains("TRC Opening connection " + domain.GetData("first") + ".", text);
                Assert.Contains("TRC Opening connection " + domain.GetData("second") + ".", text);
                // The EventLogged handler formats each message as level and message, so the second
                // open must appear there too.
                Assert.Contains("Trace: Opening connection " + domain.GetData("second") + ".", (string)domain.GetData("events"));
                // The log holds its file exclusively until CloseLog releases it.
                Assert.Equal(new object[] { false, true }, new[] { domain.GetData("freeBeforeClose"), domain.GetData("freeAfterClose") });
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void OpenTwoDatabasesWithTracing()
        {
            AppDomain self = AppDomain.CurrentDomain;
            List<string> events = new List<string>();
            string first = TempDb.Create();
            string second = TempDb.Create();
            Licence.Pass();
            using (TurboDBConnection connection = new TurboDBConnection())
            {
                // TempDirectory decides where the log is written, as the assertions on logDir
                // show.
                connection.ConnectionString = "DataSource=" + first + ";TempDirectory=" + self.GetData("logDir");
                connection.LogLevel = TurboDBLogLevel.Trace;
                connection.EventLogged += (time, level, message) => events.Add(level + ": " + message);
                connection.Open();
                connection.ChangeDatabase(second);
            }
            // Looked up after the connection is disposed, showing that disposing leaves the log
            // open.
            string log = Directory.GetFiles((string)self.GetData("logDir"), "TurboDBLog*.txt")[0];
            self.SetData("freeBeforeClose", IsFree(log));
            TurboDBConnection.CloseLog();
            self.SetData("freeAfterClose", IsFree(log));
            self.SetData("first", first);
            self.SetData("second", second);
            // Strings and booleans cross the domain boundary by value, so the outer test can read
            // them after the callback returns.
            self.SetData("events", string.Join("\n", events));
        }

        private static bool IsFree(string path)
        {
            try
            {
                // Opening with FileShare.None throws IOException while another handle is open, so
                // success means the file is released.
                new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
