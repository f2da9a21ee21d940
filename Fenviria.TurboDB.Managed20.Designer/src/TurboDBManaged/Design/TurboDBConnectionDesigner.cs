/*
 * Designer for a connection component offering two designer verbs: one opens a database-selection
 * dialog and, on OK, writes its connection string back to the component; the other shows an about
 * dialog for the connection.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Fenviria.TurboDBManaged.Design {

  public class TurboDBConnectionDesigner : ComponentDesigner {
    public TurboDBConnectionDesigner() { }


    public override System.ComponentModel.Design.DesignerVerbCollection Verbs {
      get {
        // Built anew on every read.
        return new System.ComponentModel.Design.DesignerVerbCollection(
          new System.ComponentModel.Design.DesignerVerb[] {
        new System.ComponentModel.Design.DesignerVerb("Select Database...", new EventHandler(OnSelectDatabase)),
        new System.ComponentModel.Design.DesignerVerb("About TurboDB...", new EventHandler(OnAboutTurboDB))
      }); // ctor
      }
    }

    protected void OnSelectDatabase(object sender, EventArgs e) {
      TurboDBConnection conn = (TurboDBConnection)Component;
      FenviRia.TurboDB.Design.Dialogs.SelectDatabaseDlg dlg = new FenviRia.TurboDB.Design.Dialogs.SelectDatabaseDlg();
      // The dialog is prefilled with the current connection string only when the data source is
      // already non-empty.
      if( !conn.DataSource.ToString().Equals( string.Empty ) )
        dlg.ConnectionString = conn.ConnectionString;
      if( dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK )
        conn.ConnectionString = dlg.ConnectionString;

      // Runs whether or not the dialog was confirmed, so the property grid rereads the component's
      // properties.
      TypeDescriptor.Refresh(Component);
    }

    protected void OnAboutTurboDB(object sender, EventArgs e) {
      TurboDBConnection conn = (TurboDBConnection)Component;
      FenviRia.TurboDB.Design.Dialogs.AboutDialog dlg = new FenviRia.TurboDB.Design.Dialogs.AboutDialog(conn);
      dlg.ShowDialog();
    }

  } // class TurboDBConnectionDesigner

} // namespace Fenviria.TurboDBManaged.Design
