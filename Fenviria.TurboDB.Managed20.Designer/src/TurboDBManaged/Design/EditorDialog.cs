using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Fenviria.TurboDBManaged.Design {
  /// <summary>
  /// Shows an editor's dialog modally: through the property grid's editor service where the
  /// caller offers one, else on its own.
  /// </summary>
  internal static class EditorDialog {
    internal static bool Show(IServiceProvider provider, Form dialog) {
      IWindowsFormsEditorService service = provider == null ? null :
        (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
      DialogResult result = service != null ? service.ShowDialog(dialog) : dialog.ShowDialog();
      return result == DialogResult.OK;
    }
  } // class EditorDialog
} // namespace Fenviria.TurboDBManaged.Design
