// Stand-in for Microsoft.VisualStudio.Data.AdoDotNet.AdoDotNetObjectConceptMapper (Visual Studio's
// data-designer host API): maps a provider's native type names to the concepts DbType, FrameworkType
// and ProviderType; its DataTypes is the connection's GetSchema("DataTypes").
using System;
using System.Data;

namespace Microsoft.VisualStudio.Data.AdoDotNet
{
	public class AdoDotNetObjectConceptMapper
	{
		private DataTable dataTypes;

		public DataConnection Site { get; set; }

		protected DataTable DataTypes
		{
			get { return dataTypes ?? (dataTypes = Site.Connection.GetSchema("DataTypes")); }
		}

		/// <summary>conceptName is "DbType", "FrameworkType" or "ProviderType".</summary>
		public object MapNativeTypeToConcept(string conceptName, string nativeType)
		{
			switch (conceptName)
			{
				case "DbType":
					return GetDbTypeFromNativeType(nativeType);
				case "FrameworkType":
					return GetFrameworkTypeFromNativeType(nativeType);
				case "ProviderType":
					return GetProviderTypeFromNativeType(nativeType);
				default:
					throw new NotSupportedException("Concept " + conceptName);
			}
		}

		// Without knowledge of the provider, every native type is an object.
		protected virtual DbType GetDbTypeFromNativeType(string nativeType)
		{
			return DbType.Object;
		}

		protected virtual Type GetFrameworkTypeFromNativeType(string nativeType)
		{
			return typeof(object);
		}

		protected virtual int GetProviderTypeFromNativeType(string nativeType)
		{
			return -1;
		}
	}
}
