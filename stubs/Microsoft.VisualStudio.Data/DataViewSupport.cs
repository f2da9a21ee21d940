// Stand-in for Microsoft.VisualStudio.Data.DataViewSupport (Visual Studio's data-designer host API):
// reads the XML description of the data views from the resource "<name>.xml" of the given assembly.
using System.Reflection;
using System.Xml;

namespace Microsoft.VisualStudio.Data
{
	public class DataViewSupport
	{
		public DataViewSupport(string resourceName, Assembly assembly)
		{
			Document = DataObjectSupport.ReadResource(resourceName, assembly);
		}

		public XmlDocument Document { get; private set; }
	}
}
