using System;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for TurboDBPasswordNeededEventHandler
  /// </summary>
  public delegate void TurboDBPasswordNeededEventHandler(Object sender, TurboDBPasswordNeededEventArgs e);
}
