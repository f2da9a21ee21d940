/*
 * Runs the ProviderExample program twice in fresh AppDomains on one new database path. Unlicensed,
 * it must exit with 1 and print NO LICENSE. Licensed, it must exit with 0 and print the created
 * path and two rows. The program is located relative to the test output folder.
 */
using System;
using System.IO;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// Climbs four levels from the output folder, then goes into the example's Debug output.
        /// </summary>
        private static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../examples/ProviderExample/bin/Debug/net48/ProviderExample.exe"));

        [Fact]
        public void ExampleMeetsTheLicenceCheckAndReadsItsRowsBehindIt()
        {
            string path = TempDb.NewPath();
            string output;
            Assert.Equal(1, Run(path, false, out output));
            Assert.Contains("NO LICENSE", output);
            Assert.Equal(0, Run(path, true, out output));
            // Carriage returns are stripped so that both line-ending styles compare equal.
            Assert.Equal("Created " + path + "\nBasel: 173000\nLinz: 207000\n", output.Replace("\r", ""));
        }

        // Each run is a fresh program in a domain of its own; its output goes to one writer.
        private static int Run(string path, bool licensed, out string output)
        {
            StringWriter writer = new StringWriter();
            // Reusing the current setup information lets the new domain find the test and provider
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("example", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // StringWriter is a MarshalByRefObject, so the domain gets a proxy and its writes
                // land in this writer.
                domain.SetData("writer", writer);
                // The licensed run sets the flag inside the new domain, whose statics start unset.
                domain.DoCallBack(licensed ? (CrossAppDomainDelegate)PassLicence : CaptureOutput);
                return domain.ExecuteAssembly(Example, new[] { path });
            }
            finally
            {
                AppDomain.Unload(domain);
                // Read after Unload, so the program's full output is captured even when it throws.
                output = writer.ToString();
            }
        }

        private static void CaptureOutput()
        {
            TextWriter writer = (TextWriter)AppDomain.CurrentDomain.GetData("writer");
            Console.SetOut(writer);
            Console.SetError(writer);
        }

        private static void PassLicence()
        {
            CaptureOutput();
            new TurboDBConnection().Dispose();
            Licence.Pass();
        }
    }
}
