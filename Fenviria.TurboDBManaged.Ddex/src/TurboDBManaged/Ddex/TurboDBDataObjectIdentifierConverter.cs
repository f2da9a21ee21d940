using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Data;
using Microsoft.VisualStudio.Data.AdoDotNet;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Converts DataObjectIdentifier to a string.
	/// </summary>
	/// <example>
	/// The FormatPart method in this class is used to convert most basic 
	/// object heierarchies in TurboDB, such as column, table, to string. It 
	/// accepts many argumnets, e.g. the needQuotation argument indicates 
	/// whether a quotation is necessary before applying this conversion. For 
	/// example, if true is passed in this argument for a Table node under 
	/// Tables, upon calling FormatPart, this method will return "[Table1]" instead 
	/// of only "Table1". 
	/// </example>
	internal class TurboDBDataObjectIdentifierConverter : AdoDotNetObjectIdentifierConverter
	{
		private DataConnection connection;

		public TurboDBDataObjectIdentifierConverter(DataConnection connection)
			: base(connection)
		{
			this.connection = connection;
		} // Constructor

		/// <summary>
		/// Formats a database object identifier part for inclusion in a full 
		/// string identifier.  
		/// </summary>
		/// <remarks>
		/// The firstIdentifierPart argument is not used in this implementation,
		/// because AdoDotNetObjectIdentifierConverter already calls this method 
		/// three times for every string identifier it creates; one time for the 
		/// catalog part of the identifier, one time for the schema part, and one 
		/// time for the actual object name part. Use this parameter when 
		/// quotation logic depends on where the part is in the whole identifier.
		/// </remarks>
		protected override string FormatPart(string typeName, object identifierPart, bool withQuotes)
		{
			// Both quote properties must hold exactly one character for Convert.ToChar to succeed;
			// with the values set in TurboDBDataSourceInformation these are [ and ].
			char ch1 = Convert.ToChar(connection.SourceInformation["IdentifierOpenQuote"]);
			char ch2 = Convert.ToChar(connection.SourceInformation["IdentifierCloseQuote"]);
			string identifierText = identifierPart as string;
			// Stored procedure names are never quoted, whatever the caller requests.
			if (typeName == TurboDBDataObjectTypes.StoredProcedure)
			{
				withQuotes = false;
			}
			// Parts that already start and end with the quote strings are not quoted again, so
			// [Table1] stays [Table1] rather than becoming [[Table1]].
			if (withQuotes && (identifierText != null) && !IsQuoted(identifierText))
			{
				// A part that is not a string comes back as null from the "as" cast and is
				// returned as null.
				return StringExtensions.QuoteString(identifierText, ch1, ch2);
			}
			return identifierText;
		} // FormatPart

		/// <summary>
		/// Removes intentifier quotation from an identifier part.
		/// </summary>
		protected override object UnformatPart(string typeName, string identifierPart)
		{
			char ch1 = Convert.ToChar(connection.SourceInformation["IdentifierOpenQuote"]);
			char ch2 = Convert.ToChar(connection.SourceInformation["IdentifierCloseQuote"]);
			// Only a part with quotes at both ends is unquoted; for example, [Table1] becomes
			// Table1, while [Table1 is returned unchanged.
			if ((identifierPart != null) && IsQuoted(identifierPart))
			{
				identifierPart = StringExtensions.UnquoteString(identifierPart, ch1, ch2);
			}
			return identifierPart;
		} // UnformatPart


		#region Helpers
		private bool IsQuoted(string value)
		{
			// This performs plain string prefix and suffix tests using the current culture's
			// StartsWith and EndsWith.
			string openQuote = (string)connection.SourceInformation["IdentifierOpenQuote"];
			string closeQuote = (string)connection.SourceInformation["IdentifierCloseQuote"];
			return (value.StartsWith(openQuote) && value.EndsWith(closeQuote));
		} // IsQuoted


		private bool MustQuote(string s)
		{
			if (s.Length == 0)
				return false;
			// A leading character that is not a letter forces quoting, including _, @ and #, which
			// the later checks allow after the first position.
			if (!Char.IsLetter(s[0]) || s[0] == '_' || s[0] == '@' || s[0] == '#')
				return true;
			// After the first character, letters, digits, @, $, # and _ are allowed without
			// quotes; any other character, such as a space, forces quoting.
			for (int i = 1; i < s.Length; i++)
			{
				if (!Char.IsLetterOrDigit(s[i])
					&& s[i] != '@' && s[i] != '$'
					&& s[i] != '#' && s[i] != '_')
					return true;
			}
			return false;
		} // MustQuote 
		#endregion
	} // class TurboDBDataObjectIdentifierConverter
}
