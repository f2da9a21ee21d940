using System;
using System.ComponentModel;
using System.Drawing.Design;
using FenviRia.TurboDB.Design.Dialogs;

namespace Fenviria.TurboDBManaged.Design {
  /// <summary>
  /// Edits TurboDBCommand.CommandText in a modal dialog.
  /// </summary>
  public class TurboDBQueryEditor : UITypeEditor {
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
      return UITypeEditorEditStyle.Modal;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
      using( QueryDlg dlg = new QueryDlg() ) {
        dlg.Query = (string)value;
        // Cancelling gives back the text unchanged.
        return EditorDialog.Show(provider, dlg) ? dlg.Query : value;
      }
    }
  } // class TurboDBQueryEditor
} // namespace Fenviria.TurboDBManaged.Design
