// Stand-in for Microsoft.VisualStudio.Data.DataObjectIdentifierConverter (Visual Studio's
// data-designer host API): its public conversions call FormatPart for each identifier part and
// UnformatPart for each part of a string identifier.
namespace Microsoft.VisualStudio.Data
{
	public abstract class DataObjectIdentifierConverter
	{
		/// <summary>
		/// Formats each part; the parts that format to null (e.g. an unsupported catalog) are left
		/// out, the others are joined with ".".
		/// </summary>
		public string ConvertToString(string typeName, object[] identifier, bool withQuotes)
		{
			string result = null;
			foreach (object part in identifier)
			{
				string text = FormatPart(typeName, part, withQuotes);
				if (text != null)
					result = result == null ? text : result + "." + text;
			}
			return result;
		}

		/// <summary>
		/// Splits a string identifier at the "." outside quoted parts and unformats each part.
		/// </summary>
		public object[] ConvertToArray(string typeName, string identifier)
		{
			string[] parts = SplitIdentifier(identifier);
			object[] result = new object[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				result[i] = UnformatPart(typeName, parts[i]);
			return result;
		}

		internal abstract string[] SplitIdentifier(string identifier);

		protected abstract string FormatPart(string typeName, object identifierPart, bool withQuotes);

		protected abstract object UnformatPart(string typeName, string identifierPart);
	}
}
