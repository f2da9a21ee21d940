// Stand-in for Microsoft.VisualStudio.Data.DataObjectSupport (Visual Studio's data-designer host
// API): reads the XML description of the data objects from the resource "<name>.xml" of the given
// assembly.
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Microsoft.VisualStudio.Data
{
	public class DataObjectSupport
	{
		public DataObjectSupport(string resourceName, Assembly assembly)
		{
			Document = ReadResource(resourceName, assembly);
		}

		public XmlDocument Document { get; private set; }

		internal static XmlDocument ReadResource(string resourceName, Assembly assembly)
		{
			using (Stream stream = assembly.GetManifestResourceStream(resourceName + ".xml"))
			{
				if (stream == null)
					throw new ArgumentException("No resource " + resourceName + ".xml in " + assembly.GetName().Name);
				XmlDocument document = new XmlDocument();
				document.Load(stream);
				return document;
			}
		}
	}
}
