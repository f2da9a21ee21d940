using System;
using System.ComponentModel;
using System.Drawing.Design;
using FenviRia.TurboDB.Design.Dialogs;

namespace Fenviria.TurboDBManaged.Design {
  /// <summary>
  /// Edits a TurboDBCommand's text in a modal dialog; the command itself is given back.
  /// </summary>
  public class TurboDBCommandEditor : UITypeEditor {
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
      return UITypeEditorEditStyle.Modal;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
      TurboDBCommand command = (TurboDBCommand)value;
      using( QueryDlg dlg = new QueryDlg() ) {
        dlg.Query = command.CommandText;
        if( EditorDialog.Show(provider, dlg) )
          command.CommandText = dlg.Query;
      }
      return command;
    }
  } // class TurboDBCommandEditor
} // namespace Fenviria.TurboDBManaged.Design
