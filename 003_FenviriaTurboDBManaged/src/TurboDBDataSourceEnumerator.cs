/*
 * Reports the single local TurboDB source as one DataTable row, naming its factory.
 */
using System.Data.Common;
using System.Data;

namespace Fenviria.TurboDBManaged {
  public sealed class TurboDBDataSourceEnumerator : DbDataSourceEnumerator {
    public override DataTable GetDataSources() {
      DataTable tab = new DataTable();

      tab.Columns.Add("ServerName", typeof(string));
      tab.Columns.Add("InstanceName", typeof(string));
      tab.Columns.Add("IsClustered", typeof(string));
      tab.Columns.Add("Version", typeof(string));
      tab.Columns.Add("FactoryName", typeof(string));

      // Pads the third part to three digits, giving "3.4.000".
      string version = string.Format("{0}.{1}.{2:000}", 3, 4, 0);
      tab.Rows.Add("TurboDB Managed", @"(local)", "No", version, "TurboDBFactory");
      return tab;
    }
  }
}
