using System;
using System.ComponentModel;
using System.Drawing.Design;
using FenviRia.TurboDB.Design.Dialogs;

namespace Fenviria.TurboDBManaged.Design {
  /// <summary>
  /// Edits TurboDBConnection.ConnectionString through SelectDatabaseDlg.
  /// </summary>
  public class TurboDBDataSourceEditor : UITypeEditor {
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
      return UITypeEditorEditStyle.Modal;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
      using( SelectDatabaseDlg dlg = new SelectDatabaseDlg() ) {
        dlg.ConnectionString = (string)value;
        // Cancelling gives back the connection string unchanged.
        return EditorDialog.Show(provider, dlg) ? dlg.ConnectionString : value;
      }
    }
  } // class TurboDBDataSourceEditor
} // namespace Fenviria.TurboDBManaged.Design
