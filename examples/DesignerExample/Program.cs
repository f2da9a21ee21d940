// Plays the forms designer's part: a design surface holding a form, onto which a TurboDBConnection,
// a TurboDBCommand and a TurboDBDataAdapter are put, so that their designers are created from the
// names in the provider's [Designer] attributes (the adapter's designer opens its wizard at once).
// Then every designer verb is invoked and every [Editor] opened. Each dialog is closed after a few
// seconds, so that the program also runs where nobody sits at the screen (xvfb-run).
// The surface serves EnvDTE.DTE from the stand-in of Visual Studio's project (stubs/EnvDTE.FolderProject)
// for the project folder given on the command line, so "Generate Dataset..." opens its dialog; the
// project's items are printed at the end.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using EnvDTE.FolderProject;
using Fenviria.TurboDBManaged;

namespace DesignerExample
{
    static class Program
    {
        static IDesignerHost host;
        static Form dialog;
        static int ticks;

        [STAThread]
        static void Main(string[] args)
        {
            Timer closer = new Timer();
            closer.Interval = 500;
            closer.Tick += CloseDialogAfterAWhile;
            closer.Start();

            DesignSurface surface = new DesignSurface();
            surface.BeginLoad(typeof(Form));
            host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "DesignerExampleProject");
            Directory.CreateDirectory(folder);
            FolderProject project = new FolderProject(folder);
            host.AddService(typeof(EnvDTE.DTE), project.Dte);

            Console.WriteLine("adding a connection, a command and a data adapter to the form");
            IComponent[] components = {
                host.CreateComponent(typeof(TurboDBConnection), "turboDBConnection1"),
                host.CreateComponent(typeof(TurboDBCommand), "turboDBCommand1"),
                host.CreateComponent(typeof(TurboDBDataAdapter), "turboDBDataAdapter1"),
            };
            foreach (IComponent component in components)
            {
                IDesigner designer = host.GetDesigner(component);
                Console.WriteLine("{0}: {1}", component.Site.Name, designer.GetType().FullName);
                foreach (DesignerVerb verb in designer.Verbs)
                {
                    Console.WriteLine("  verb " + verb.Text);
                    verb.Invoke();
                }
            }

            TurboDBCommand command = (TurboDBCommand)components[1];
            Edit(command, null);
            Edit(command, "CommandText");
            Edit(components[0], "ConnectionString");
            surface.Dispose();

            Console.WriteLine("items of project {0} ({1})", project.Name, project.Folder);
            foreach (FolderProject.Item item in project.Items)
                Console.WriteLine("  {0} (CustomTool {1})", item.FileName, item.CustomTool);
        }

        // Opens the editor of a component (property null) or of one of its properties, as the
        // property grid does.
        static void Edit(object component, string property)
        {
            PropertyDescriptor descriptor = property == null ? null : TypeDescriptor.GetProperties(component)[property];
            UITypeEditor editor = (UITypeEditor)(descriptor == null
                ? TypeDescriptor.GetEditor(component, typeof(UITypeEditor))
                : descriptor.GetEditor(typeof(UITypeEditor)));
            Console.WriteLine("editor {0} ({1})", editor.GetType().FullName, editor.GetEditStyle());
            object value = editor.EditValue(null, host, descriptor == null ? component : descriptor.GetValue(component));
            if (descriptor != null)
                descriptor.SetValue(component, value);
        }

        // Stands in for the user: tells which dialog is open, with the error it shows (such as the
        // licence check's refusal), and closes it after three seconds.
        static void CloseDialogAfterAWhile(object sender, EventArgs e)
        {
            Form open = null;
            foreach (Form form in Application.OpenForms)
                if (form.Modal)
                    open = form;
            if (open != dialog)
            {
                dialog = open;
                ticks = 0;
                if (open != null)
                    Console.WriteLine("    dialog \"{0}\"", open.Text);
            }
            else if (open != null && ++ticks == 6)
            {
                foreach (Control error in open.Controls.Find("ErrorLabel", true))
                    if (error.Text != "")
                        Console.WriteLine("    it shows: " + error.Text.Split('\r', '\n')[0]);
                open.Close();
            }
        }
    }
}
