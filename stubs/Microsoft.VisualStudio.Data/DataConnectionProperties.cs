// Stand-in for Microsoft.VisualStudio.Data.DataConnectionProperties (Visual Studio's data-designer
// host API): the properties of a connection string, read and written by name.
using System.Data.Common;

namespace Microsoft.VisualStudio.Data
{
	public class DataConnectionProperties
	{
		private readonly DbConnectionStringBuilder builder = new DbConnectionStringBuilder();

		/// <summary>A property never set reads as null.</summary>
		public object this[string propertyName]
		{
			get
			{
				object value;
				builder.TryGetValue(propertyName, out value);
				return value;
			}
			set { builder[propertyName] = value; }
		}

		public void Parse(string connectionString)
		{
			builder.ConnectionString = connectionString;
		}

		public string ToFullString()
		{
			return builder.ConnectionString;
		}
	}
}
