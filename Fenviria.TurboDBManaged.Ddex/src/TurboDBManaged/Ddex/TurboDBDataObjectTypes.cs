/*
 * Names the kinds of TurboDB data objects as shared string constants, so type names can be
 * compared against one fixed set. The identifier converter checks incoming type names against
 * these values.
 */
using System;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Defines the object types in a ADO.NET TurboDB data source.
	/// </summary>
	internal static class TurboDBDataObjectTypes
	{
		public const string Root = "";
		public const string Table = "Table";
		public const string Column = "Column";
		public const string Index = "Index";
		public const string IndexColumn = "IndexColumn";
		public const string ForeignKey = "ForeignKey";
		public const string ForeignKeyColumn = "ForeignKeyColumn";
		/// <summary>
		/// FormatPart turns quoting off when the type name equals this value, so stored procedure
		/// names are never bracketed.
		/// </summary>
		public const string StoredProcedure = "StoredProcedure";
		public const string StoredProcedureParameter = "StoredProcedureParameter";
		public const string StoredProcedureColumn = "StoredProcedureColumn";
		public const string Function = "Function";
		public const string FunctionParameter = "FunctionParameter";
		public const string FunctionColumn = "FunctionColumn";
	} // class TurboDBDataObjectTypes
}
