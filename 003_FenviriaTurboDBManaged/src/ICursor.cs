using System;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ICursor
  /// </summary>
  interface ICursor : ITable, IDisposable {
    /// <summary>
    /// Cursors extend ITable and must be disposed after use.
    /// </summary>
    FieldList Fields { get; }
    /// <summary>
    /// The boolean result reports whether the cursor landed on a row.
    /// </summary>
    bool MoveFirst();
    bool MoveNext();
  }
}
