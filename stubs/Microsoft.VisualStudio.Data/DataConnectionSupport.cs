// Stand-in for Microsoft.VisualStudio.Data.DataConnectionSupport (Visual Studio's data-designer host
// API): the plug-in's connection support, sited on a DataConnection; it answers GetService through
// GetServiceImpl.
using System;

namespace Microsoft.VisualStudio.Data
{
	public abstract class DataConnectionSupport : IServiceProvider
	{
		public object Site { get; set; }

		public object GetService(Type serviceType)
		{
			return GetServiceImpl(serviceType);
		}

		protected virtual object GetServiceImpl(Type serviceType)
		{
			return null;
		}
	}
}
