// Stand-in for Microsoft.VisualStudio.Data.AdoDotNet.AdoDotNetObjectIdentifierConverter (Visual
// Studio's data-designer host API): the identifier converter of an ADO.NET connection; a string
// identifier is split with the quote characters of the connection's data source information.
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Data.AdoDotNet
{
	public abstract class AdoDotNetObjectIdentifierConverter : DataObjectIdentifierConverter
	{
		private readonly DataConnection connection;

		protected AdoDotNetObjectIdentifierConverter(DataConnection connection)
		{
			this.connection = connection;
		}

		/// <summary>
		/// A "." splits only outside quotes; the quotes stay on the part (a doubled close quote
		/// inside a quoted part stays quoted).
		/// </summary>
		internal override string[] SplitIdentifier(string identifier)
		{
			char open = ((string)connection.SourceInformation["IdentifierOpenQuote"])[0];
			char close = ((string)connection.SourceInformation["IdentifierCloseQuote"])[0];
			List<string> parts = new List<string>();
			bool quoted = false;
			int start = 0;
			for (int i = 0; i < identifier.Length; i++)
			{
				if (!quoted && identifier[i] == open)
					quoted = true;
				else if (quoted && identifier[i] == close)
				{
					if (i + 1 < identifier.Length && identifier[i + 1] == close)
						i++;
					else
						quoted = false;
				}
				else if (!quoted && identifier[i] == '.')
				{
					parts.Add(identifier.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(identifier.Substring(start));
			return parts.ToArray();
		}
	}
}
