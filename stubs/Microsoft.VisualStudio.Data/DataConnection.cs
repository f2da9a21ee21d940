// Stand-in for Microsoft.VisualStudio.Data.DataConnection (Visual Studio's data-designer host API):
// the host's connection, holding the provider's connection and the plug-in's connection support,
// which it sites on itself.
using System.Data.Common;

namespace Microsoft.VisualStudio.Data
{
	public class DataConnection
	{
		public DataConnection(DbConnection connection, DataConnectionSupport connectionSupport)
		{
			Connection = connection;
			ConnectionSupport = connectionSupport;
			connectionSupport.Site = this;
		}

		public DbConnection Connection { get; private set; }

		public DataConnectionSupport ConnectionSupport { get; private set; }

		/// <summary>The data source information the connection support serves.</summary>
		public DataSourceInformation SourceInformation
		{
			get { return (DataSourceInformation)ConnectionSupport.GetService(typeof(DataSourceInformation)); }
		}
	}
}
