// Stand-in for Microsoft.VisualStudio.Data.DataSourceInformation (Visual Studio's data-designer host
// API): holds the properties AddProperty gives and answers them through its indexer (null for a
// property never given).
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Data
{
	public class DataSourceInformation
	{
		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		public object this[string propertyName]
		{
			get
			{
				object value;
				properties.TryGetValue(propertyName, out value);
				return value;
			}
		}

		protected void AddProperty(string propertyName, object value)
		{
			properties[propertyName] = value;
		}
	}
}
