/*
 * Starts the installer either as a window or as a silent command, depending on how many arguments
 * are given. One argument opens the form with that path filled in. Two arguments load the assembly
 * at the first path and use the second to install or remove the entry. Any other count opens the
 * form empty. The single ProviderInstaller is either handed to the form or used directly.
 */
using System;
using System.Windows.Forms;

namespace InstallTurboDB
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);


            MainForm form;
            ProviderInstaller installer = new ProviderInstaller();
            switch (args.Length)
            {

                case 1:
                    form = new MainForm();
                    form.ProviderLocationBox.Text = args[0];
                    form.Installer = installer;
                    Application.Run(form);
                    break;
                case 2:
                    try
                    {
                        installer.LoadAssembly(args[0]);
                        // LoadAssembly sets TurboDB to null when the file cannot be loaded, so
                        // this check ends silent mode before any config file is touched.
                        if (installer.TurboDB == null)
                        {
                            break;
                        }
                        // The flag must equal "/I" or "/R" exactly, case included. Any other flag,
                        // a failed load or a thrown exception ends the run with nothing reported,
                        // and the boolean results are not used.
                        if (String.Equals("/I", args[1]))
                        {
                            installer.installTurboDBProvider();
                            break;
                        }
                        if (String.Equals("/R", args[1]))
                        {
                            installer.uninstallTurboDBProvider();
                            break;
                        }
                    }
                    catch
                    {
                    }
                    break;
                default:
                    form = new MainForm();
                    form.ProviderLocationBox.Text = "";
                    form.Installer = installer;
                    Application.Run(form);
                    break;

            }


        }
    }
}
