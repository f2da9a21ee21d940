using System.Globalization;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ISessionServices
  /// </summary>
  interface ISessionServices {
    /// <summary>
    /// Culture used for this session.
    /// </summary>
    CultureInfo CultureInfo { get;  }
  }
}
