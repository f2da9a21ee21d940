/*
 * Exercises the provider installer against a private copy of machine.config. The constructor
 * copies the file into a fresh temporary directory laid out like the framework's CONFIG folder and
 * points WinDir at it. Each test then installs or uninstalls, either directly through
 * ProviderInstaller or through MainForm's button, and entries() re-reads the file to count the
 * provider's entries. Dispose restores WinDir and deletes the directory, so every test starts from
 * the untouched copy. WinDir is process-wide, so these tests rely on the assembly-level setting
 * that runs tests one at a time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Fenviria.TurboDBManaged;
using InstallTurboDB;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the installer against a copy of Installer/machine.config in a stand-in %WinDir%. The
    /// window tests need a display (xvfb-run); under mono the installer's backslashed paths need
    /// MONO_IOMAP=all in the runner's environment, as it cannot be set from inside the process.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can put the environment back; if WinDir was unset this is null, and
        /// setting null removes the variable again.
        /// </summary>
        private readonly string oldWinDir = Environment.GetEnvironmentVariable("WinDir");
        /// <summary>
        /// A dashless GUID gives each test instance its own directory, so leftovers from an earlier
        /// run never collide with it.
        /// </summary>
        private readonly string winDir = Path.Combine(Path.GetTempPath(), "InstallTurboDB." + Guid.NewGuid().ToString("N"));
        private readonly string configDir;
        private readonly string machineConfig;
        /// <summary>
        /// The provider path is the assembly defining TurboDBFactory; notAProvider is the
        /// installer's own assembly, which LoadAssembly accepts but installing rejects.
        /// </summary>
        private readonly string provider = typeof(TurboDBFactory).Assembly.Location;
        private readonly string notAProvider = typeof(ProviderInstaller).Assembly.Location;

        public InstallerTests()
        {
            configDir = Path.Combine(winDir, "Microsoft.NET", "Framework", "v4.0.30319", "CONFIG");
            machineConfig = Path.Combine(configDir, "machine.config");
            Directory.CreateDirectory(configDir);
            // File.Copy throws if the target exists, which the freshly created directory rules
            // out.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer", "machine.config"), machineConfig);
            Environment.SetEnvironmentVariable("WinDir", winDir);
            // Expands the same backslashed %WinDir% path the installer uses, proving the
            // redirection reaches the copy before any test depends on it.
            Assert.True(File.Exists(Environment.ExpandEnvironmentVariables(@"%WinDir%\Microsoft.NET\Framework\v4.0.30319\CONFIG\machine.config")),
                "the installer's path does not reach the copy; under mono run with MONO_IOMAP=all");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WinDir", oldWinDir);
            // Recursive delete also removes any backup the installer wrote beside machine.config.
            Directory.Delete(winDir, true);
        }

        private XmlNodeList entries()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(machineConfig);
            // Only add elements with the provider's invariant attribute are selected, so other
            // providers' entries in the file are not counted.
            return doc.SelectNodes("configuration/system.data/DbProviderFactories/add[@invariant='Fenviria.TurboDBManaged']");
        }

        /// <summary>
        /// Loads the provider and installs, asserting both steps succeed; the instance is returned
        /// so a test can go on to uninstall with it.
        /// </summary>
        private ProviderInstaller installed()
        {
            ProviderInstaller installer = new ProviderInstaller();
            Assert.True(installer.LoadAssembly(provider));
            Assert.True(installer.installTurboDBProvider());
            return installer;
        }

        [Fact]
        public void InstallAddsTheEntryAndLeavesABackup()
        {
            installed();

            XmlNodeList added = entries();
            Assert.Equal(1, added.Count);
            // The type attribute must be the assembly-qualified name: the factory's full type
            // name, a comma, then the assembly's full name.
            Assert.Equal("Fenviria.TurboDBManaged.TurboDBFactory, " + typeof(TurboDBFactory).Assembly.FullName, added[0].Attributes["type"].Value);
            Assert.Equal(2, Directory.GetFiles(configDir).Length); // machine.config and its backup
        }

        [Fact]
        public void SecondInstallReplacesTheEntry()
        {
            installed();
            // Installing twice must leave one entry, not two.
            installed();

            Assert.Equal(1, entries().Count);
        }

        [Fact]
        public void UninstallRemovesTheEntry()
        {
            ProviderInstaller installer = installed();

            Assert.True(installer.uninstallTurboDBProvider());
            Assert.Equal(0, entries().Count);
            // Removing the provider must leave the rest of the file intact, checked through the
            // Odbc entry present in the copied machine.config.
            Assert.Contains("System.Data.Odbc", File.ReadAllText(machineConfig));
        }

        [Fact]
        public void AnAssemblyThatIsNotAProviderChangesNothing()
        {
            string before = File.ReadAllText(machineConfig);
            ProviderInstaller installer = new ProviderInstaller();

            // The assembly loads fine; its rejection only shows as false from install and
            // uninstall.
            Assert.True(installer.LoadAssembly(notAProvider));
            Assert.False(installer.installTurboDBProvider());
            Assert.False(installer.uninstallTurboDBProvider());
            // The file is unchanged and no backup was written, so the directory still holds just
            // one file.
            Assert.Equal(before, File.ReadAllText(machineConfig));
            Assert.Single(Directory.GetFiles(configDir));
        }

        [Fact]
        public void InstallButtonInstallsAndShowsTheProvider()
        {
            using (MainForm form = new MainForm())
            {
                // The form drives whatever installer it is given; ProviderLocationBox carries the
                // path it loads.
                form.Installer = new ProviderInstaller();
                form.ProviderLocationBox.Text = provider;
                // PerformClick acts only on a button that can be selected, which needs the form to
                // be shown.
                form.Show();

                ((Button)form.Controls.Find("installButton", true)[0]).PerformClick();

                Assert.Equal(1, entries().Count);
                // resultBox is searched through the whole control tree; its text must show the
                // invariant name, the qualified type and the Installed. status.
                string shown = form.Controls.Find("resultBox", true)[0].Text;
                Assert.Contains("Invariant name: Fenviria.TurboDBManaged", shown);
                Assert.Contains("Fenviria.TurboDBManaged.TurboDBFactory, " + typeof(TurboDBFactory).Assembly.FullName, shown);
                Assert.Contains("Installed.", shown);
            }
        }

        [Fact]
        public void InstallButtonRefusesAnAssemblyThatIsNotAProvider()
        {
            using (MainForm form = new MainForm())
            {
                // The same window first installs the provider, so the refusal must not reuse it.
                form.Installer = new ProviderInstaller();
                form.ProviderLocationBox.Text = provider;
                form.Show();
                Button install = (Button)form.Controls.Find("installButton", true)[0];
                install.PerformClick();
                // Snapshot taken after the successful install, so the second click is judged
                // against the installed state.
                string before = File.ReadAllText(machineConfig);

                form.ProviderLocationBox.Text = notAProvider;
                // Same form and same button with a new path: the refusal must come from loading
                // this assembly, not from the one loaded before.
                install.PerformClick();

                Assert.Equal(before, File.ReadAllText(machineConfig));
                Assert.Contains("is not a TurboDB provider", form.Controls.Find("resultBox", true)[0].Text);
            }
        }
    }
}
