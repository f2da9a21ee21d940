// Stand-in for Microsoft.VisualStudio.Data.AdoDotNet.AdoDotNetDataSourceInformation (Visual Studio's
// data-designer host API): the data source information of an ADO.NET connection.
namespace Microsoft.VisualStudio.Data.AdoDotNet
{
	public class AdoDotNetDataSourceInformation : DataSourceInformation
	{
		public AdoDotNetDataSourceInformation(DataConnection connection)
		{
		}
	}
}
