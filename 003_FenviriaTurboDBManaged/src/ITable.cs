using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ITable
  /// </summary>
  interface ITable {
    int ColumnCount { get; }
    int KeyCount { get; }
    /// <summary>
    /// Primary key of the table.
    /// </summary>
    Key PrimaryKey { get; }
    IEnumerable<Key> Keys { get; }
  }
}
