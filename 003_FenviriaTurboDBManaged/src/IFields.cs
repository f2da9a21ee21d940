using System.Collections.Generic;
using System.Collections;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for IFields
  /// </summary>
  interface IFields : System.Collections.Generic.IEnumerable<Field> {
    /// <summary>
    /// Looks up a field by scope name and field name together.
    /// </summary>
    Field Find(string scopeName, string name);
  }
}
