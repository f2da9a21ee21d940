// Stand-in for Microsoft.VisualStudio.Data.DataObjectIdentifierResolver (Visual Studio's
// data-designer host API): the service that completes partial identifiers and shortens full ones.
namespace Microsoft.VisualStudio.Data
{
	public abstract class DataObjectIdentifierResolver
	{
		public abstract object[] ExpandIdentifier(string typeName, object[] partialIdentifier);

		public abstract object[] ContractIdentifier(string typeName, object[] fullIdentifier);
	}
}
