/*
 * Connection string builder for TurboDB that starts out with default entries for its known keys.
 */
using System.Data.Common;

namespace Fenviria.TurboDBManaged {
  public sealed class TurboDBConnectionStringBuilder : DbConnectionStringBuilder {
    public TurboDBConnectionStringBuilder() {
      InitKeys(false);
    }
    public TurboDBConnectionStringBuilder(bool useOdbcRules) {
      InitKeys(useOdbcRules);
    }

    public override string ToString() {
      string s = base.ToString();

      return s;
    }

    private void InitKeys(bool useOdbcRules) {
      Fenviria.Utilities.Log.LogTrace("Entering TurboDBConnectionStringBuilder.InitKeys", 0);
      // DataSource starts as a descriptive placeholder, not a path; the flags start as false and
      // Password as empty.
      this["DataSource"] = "<name of database file or directory>";
      this["Exclusive"] = false;
      this["ReadOnly"] = false;
      this["Password"] = "";
      this["Persist Security Info"] = false;
      Fenviria.Utilities.Log.LogTrace("Leaving TurboDBConnectionStringBuilder.InitKeys", 0);
    }
  }
}
