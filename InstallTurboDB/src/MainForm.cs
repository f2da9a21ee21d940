/*
 * Builds a fixed-size dialog in which Browse fills the path box from a file picker, and Install
 * and Uninstall both run through runInstaller. runInstaller loads the assembly named in the box
 * into Installer, calls the chosen method, and writes the outcome to the read-only result box. The
 * outcome is one of three: the load failed, the assembly is not a provider (provider() is empty),
 * or the provider's names followed by success or a machine.config read/write failure. Installer is
 * never set by this class, so the code that creates the form must assign it before either button
 * is clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallTurboDB
{
    /// <summary>
    /// The installer's window: the provider assembly is picked or typed in, Install and Uninstall
    /// load it into the Installer and edit machine.config, and the box below shows what the
    /// installer reports.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Public, so code outside the form can read or preset the assembly path before the user
        /// acts.
        /// </summary>
        public TextBox ProviderLocationBox;

        public ProviderInstaller Installer { get; set; }

        private Button browseButton;
        private Button installButton;
        private Button uninstallButton;
        private TextBox resultBox;

        public MainForm()
        {
            Text = "Install TurboDB Provider";
            ClientSize = new Size(560, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Label locationLabel = new Label();
            locationLabel.Text = "Provider assembly:";
            locationLabel.SetBounds(12, 15, 120, 20);

            ProviderLocationBox = new TextBox();
            ProviderLocationBox.Name = "ProviderLocationBox";
            ProviderLocationBox.SetBounds(135, 12, 332, 20);

            browseButton = new Button();
            browseButton.Name = "browseButton";
            browseButton.Text = "Browse...";
            browseButton.SetBounds(473, 10, 75, 23);
            browseButton.Click += new EventHandler(browseButton_Click);

            installButton = new Button();
            installButton.Name = "installButton";
            installButton.Text = "Install";
            installButton.SetBounds(135, 42, 90, 23);
            installButton.Click += new EventHandler(installButton_Click);

            uninstallButton = new Button();
            uninstallButton.Name = "uninstallButton";
            uninstallButton.Text = "Uninstall";
            uninstallButton.SetBounds(231, 42, 90, 23);
            uninstallButton.Click += new EventHandler(uninstallButton_Click);

            resultBox = new TextBox();
            resultBox.Name = "resultBox";
            resultBox.Multiline = true;
            resultBox.ReadOnly = true;
            resultBox.SetBounds(12, 75, 536, 113);

            Controls.AddRange(new Control[] { locationLabel, ProviderLocationBox, browseButton, installButton, uninstallButton, resultBox });
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // The DLL filter comes first, so the dialog opens showing only .dll files, and
                // "All files" stays available.
                dialog.Filter = "Assemblies (*.dll)|*.dll|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Only an OK replaces the path; cancelling keeps whatever was typed.
                    ProviderLocationBox.Text = dialog.FileName;
                }
            }
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            runInstaller(true);
        }

        private void uninstallButton_Click(object sender, EventArgs e)
        {
            runInstaller(false);
        }

        /// <summary>
        /// The install flag picks installTurboDBProvider or uninstallTurboDBProvider; everything
        /// else is shared.
        /// </summary>
        private void runInstaller(bool install)
        {
            // The box's text is passed as it stands, even if empty; a false return stops before
            // any install call.
            if (!Installer.LoadAssembly(ProviderLocationBox.Text))
            {
                resultBox.Text = "Failed: the assembly could not be loaded from \"" + ProviderLocationBox.Text + "\".";
                return;
            }

            // Both calls refuse an assembly that is not a TurboDB provider, before touching any file.
            bool result = install ? Installer.installTurboDBProvider() : Installer.uninstallTurboDBProvider();

            // This is checked after the call, so an empty provider() overrides the call's result
            // and is reported as "not a provider" rather than as a machine.config failure.
            if (Installer.provider() == "")
            {
                // The message names the assembly by the FullName of Installer.TurboDB.
                resultBox.Text = "Failed: " + Installer.TurboDB.FullName + " is not a TurboDB provider; nothing was changed.";
                return;
            }

            // The three names are printed whether result is true or false, so a failed write still
            // shows which provider was meant.
            resultBox.Text = "Provider: " + Installer.providername() + Environment.NewLine
                + "Invariant name: " + Installer.providerinvariantname() + Environment.NewLine
                + "Factory type: " + Installer.providerfactory() + Environment.NewLine
                + (result ? (install ? "Installed." : "Uninstalled.")
                          : "Failed: a machine.config could not be read or written.");
        }
    }
}
