// Stand-in for Microsoft.VisualStudio.Data.AdoDotNet.AdoDotNetConnectionSupport (Visual Studio's
// data-designer host API): the connection support of an ADO.NET provider, named by its invariant
// name; it serves the data source information and the identifier converter it creates, one each.
using System;

namespace Microsoft.VisualStudio.Data.AdoDotNet
{
	public abstract class AdoDotNetConnectionSupport : DataConnectionSupport
	{
		private DataSourceInformation sourceInformation;
		private DataObjectIdentifierConverter identifierConverter;

		public AdoDotNetConnectionSupport(string providerInvariantName)
		{
			ProviderInvariantName = providerInvariantName;
		}

		public string ProviderInvariantName { get; private set; }

		protected abstract DataSourceInformation CreateDataSourceInformation();

		protected abstract DataObjectIdentifierConverter CreateObjectIdentifierConverter();

		protected override object GetServiceImpl(Type serviceType)
		{
			if (serviceType == typeof(DataSourceInformation))
				return sourceInformation ?? (sourceInformation = CreateDataSourceInformation());
			if (serviceType == typeof(DataObjectIdentifierConverter))
				return identifierConverter ?? (identifierConverter = CreateObjectIdentifierConverter());
			return base.GetServiceImpl(serviceType);
		}
	}
}
