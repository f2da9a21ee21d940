/*
 * Gives a TurboDBDataAdapter component its design-time behaviour in the Windows Forms designer.
 * When a new adapter is dropped on a form, Initialize opens the configuration wizard. Afterwards
 * that wizard, a dataset generator and a data preview are reached through three designer verbs.
 * The dataset generator works through the Visual Studio automation object. It collects DataSet
 * types already compiled for the project that have .xsd files, lets the user pick or define a
 * schema, writes it into the project folder and registers it for typed DataSet code generation.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Fenviria.TurboDBManaged.DataAdapter;
using FenviRia.TurboDB.Design.Dialogs;
using EnvDTE;

namespace Fenviria.TurboDBManaged.Design
{
	public class TurboDBDataAdapterDesigner : System.ComponentModel.Design.ComponentDesigner {
		public TurboDBDataAdapterDesigner() {
		}

		/// <summary>
		/// Opens the wizard on the designed component, passing the designer host. A failed cast of
		/// Component to TurboDBDataAdapter is shown in a message box rather than thrown. Such a
		/// cast fails when the same type name is loaded from two different assembly copies, which
		/// is what the message hints at.
		/// </summary>
		protected void ConfigureDataAdapter() {
			try {
				TurboDBDataAdapterWizard dlg = new
				TurboDBDataAdapterWizard((IDesignerHost)GetService(typeof(IDesignerHost)), (TurboDBDataAdapter) Component);
				dlg.ShowDialog();
			} catch (InvalidCastException e) {
				MessageBox.Show(
					string.Format("{0}: Probably there is a problem with multiple instances of FenviRia.TurboDB.dll.", e.Message), 
					"Error", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Error, 
					MessageBoxDefaultButton.Button1);
			}
		}


		public override void Initialize(IComponent component) {
			base.Initialize (component);
			IDesignerHost host = (IDesignerHost) GetService(typeof(IDesignerHost));
			// Loading is true while a saved form is being deserialized, so the wizard only appears
			// for an adapter newly placed on the design surface, not each time the form is
			// reopened.
			if ( !host.Loading ) ConfigureDataAdapter();
		}


		/// <summary>
		/// Built afresh on each read; the three entries appear in this order in the component's
		/// context menu, each routed to its handler below.
		/// </summary>
		public override DesignerVerbCollection Verbs {
			get {
				DesignerVerb[] verbs = new DesignerVerb[3];
				verbs[0] = new DesignerVerb("Configure Data Adapter...", new EventHandler(this.OnConfigureDataAdapter));
				verbs[1] = new DesignerVerb("Generate Dataset...", new EventHandler(this.OnGenerateDataset));
				verbs[2] = new DesignerVerb("Preview Data...", new EventHandler(this.OnPreviewData));
				return new DesignerVerbCollection(verbs);
			}
		}


		protected void OnConfigureDataAdapter(object sender, EventArgs e) {
			ConfigureDataAdapter();
		}


		/// <summary>
		/// Linear scan of an EnvDTE property collection by exact, case-sensitive name; returns the
		/// first match, or null when no property has that name.
		/// </summary>
		protected EnvDTE.Property FindObjectProperty(EnvDTE.Properties properties, string propertyName) {
			EnvDTE.Property p = null;
			foreach (EnvDTE.Property property in properties) {
				if (property.Name == propertyName) {
					p = property;
					break;
				}
			}
			return p;
		}


		protected void OnGenerateDataset(object sender, EventArgs e) {
			// GetService yields null when the designer is not hosted by Visual Studio, which sends
			// control to the error message at the end.
			EnvDTE.DTE dte = (DTE) GetService(typeof(EnvDTE.DTE));
			if (dte != null) {
				// The project comes from the first selected item (EnvDTE collections start at 1),
				// and basePath is its folder with a trailing backslash so that file names can be
				// appended directly.
				EnvDTE.Project project = dte.SelectedItems.Item(1).ProjectItem.ContainingProject;
				string basePath = new FileInfo(project.FileName).Directory + @"\";
				ArrayList dataSets = new ArrayList();
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly assembly in assemblies) {
					// Only assemblies loaded from outside the global assembly cache are scanned.
					// Of their types, only DataSet subclasses whose full name begins with the
					// project name are kept, and only when an .xsd named after the type's short
					// name exists in the project folder.
					if (!assembly.GlobalAssemblyCache) {						 
						foreach (Type t in assembly.GetTypes()) {
							if (t.IsSubclassOf(typeof(DataSet)) && t.FullName.StartsWith(project.Name)) {
								DataSet assemblyDataSet = new DataSet(t.FullName);
								// Check if there is an equal named dataset is already in the list
								bool isUnique = true;
								foreach (DataSet existingDataSet in dataSets) {
									// With 'Shop.Orders' already collected, a later
									// 'X.Shop.Orders' ends with that name and is skipped.
									if (assemblyDataSet.DataSetName.EndsWith(existingDataSet.DataSetName)) {
										isUnique = false;
										break;
									}
								}
								if (isUnique) {
									try {
										FileInfo fi = new FileInfo(basePath + t.Name + ".xsd");
										if (fi.Exists) {
											assemblyDataSet.ReadXmlSchema(fi.FullName);
											dataSets.Add(assemblyDataSet);
										}
									} catch (Exception exc) {
										MessageBox.Show(	"An error occured while adding '" +
											t.FullName +
											"' to the list of available DataSets: \n\r\r\n'" +
											exc.Message +
											"'",
											"Error",
											MessageBoxButtons.OK,
											MessageBoxIcon.Error);
									}
								}
							}
						}
					}
				}

				TurboDBGenerateDataSetDialog dlg = new TurboDBGenerateDataSetDialog(dataSets);
				dlg.DataAdapter = (TurboDBDataAdapter) Component;

				if (dlg.ShowDialog() == DialogResult.OK) {

					string newPath = basePath + dlg.DataSetName + ".xsd";
					// Overwrites any existing file of that name and writes the schema as UTF-16
					// text.
					StreamWriter sw = new StreamWriter(newPath, false, System.Text.Encoding.Unicode);
					sw.Write(dlg.DataSetXmlSchema);
					sw.Close();

					EnvDTE.ProjectItem item = project.ProjectItems.AddFromFile(newPath);
					// Setting CustomTool makes Visual Studio generate a typed DataSet class from
					// the new .xsd, and the AddToDesigner step below expects to find that class.
					FindObjectProperty(item.Properties, "CustomTool").Value = "MSDataSetGenerator";

					if (dlg.AddToDesigner) {
						IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
						string fullNameSpace = FindObjectProperty(project.Properties, "DefaultNamespace").Value.ToString();
						// The type is looked up as DefaultNamespace.DataSetName through the host.
						// TypeDescriptor.Refresh then clears cached metadata for it before
						// CreateComponent places an instance on the design surface.
						Type newType = host.GetType(fullNameSpace + "." + dlg.DataSetName);			
						TypeDescriptor.Refresh( newType );
						host.CreateComponent(newType);
					}
				}
			} else {
				MessageBox.Show(
					"This wizard is available in the 'Microsoft Visual Studio' IDE only.", 
					"Error", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Error, 
					MessageBoxDefaultButton.Button1);
			}
		}

		protected void OnPreviewData(object sender, EventArgs e) {
			TurboDBPreviewDataDialog dlg = new TurboDBPreviewDataDialog();
			dlg.DataAdapter = (TurboDBDataAdapter) Component;
			dlg.ShowDialog();
		}

	}
}
