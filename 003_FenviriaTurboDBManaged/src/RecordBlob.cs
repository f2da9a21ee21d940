using System.Text;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for RecordBlob
  /// </summary>
  struct RecordBlob {
    /// <summary>
    /// Marks whether this long value changed and needs writing.
    /// </summary>
    public bool updated;
    public Blob blob;
    public StringBuilder memo;
  }
}
