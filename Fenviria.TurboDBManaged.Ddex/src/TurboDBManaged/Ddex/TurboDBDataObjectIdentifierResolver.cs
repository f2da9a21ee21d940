using System;
using Microsoft.VisualStudio.Data;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Expands and contracts the identifiers of the TurboDB object types.
	/// </summary>
	/// <remarks>
	/// A full identifier begins with the catalog and the schema, as the provider's schema
	/// collections restrict them; TurboDB supports neither (see TurboDBDataSourceInformation), so
	/// expanding puts the default catalog and schema (none) in front and contracting leaves them out.
	/// For example, a column is { catalog, schema, table, column } in full and { table, column }
	/// contracted.
	/// </remarks>
	internal class TurboDBDataObjectIdentifierResolver : DataObjectIdentifierResolver
	{
		private static readonly string[] defaultParts = { "DefaultCatalog", "DefaultSchema" };
		private DataConnection connection;

		public TurboDBDataObjectIdentifierResolver(DataConnection connection)
		{
			this.connection = connection;
		} // Constructor

		/// <summary>
		/// A partial identifier holds the last parts; a missing catalog and schema are filled with
		/// the defaults and other missing parts stay null, e.g. { "Name" } for a column gives
		/// { null, null, null, "Name" }.
		/// </summary>
		public override object[] ExpandIdentifier(string typeName, object[] partialIdentifier)
		{
			object[] identifier = new object[GetIdentifierLength(typeName)];
			if (partialIdentifier == null)
				partialIdentifier = new object[0];
			if (partialIdentifier.Length > identifier.Length)
				throw new ArgumentException(string.Format("A {0} identifier has at most {1} parts", typeName, identifier.Length), "partialIdentifier");
			int missing = identifier.Length - partialIdentifier.Length;
			partialIdentifier.CopyTo(identifier, missing);
			for (int i = 0; i < missing && i < defaultParts.Length; i++)
				identifier[i] = connection.SourceInformation[defaultParts[i]];
			return identifier;
		} // ExpandIdentifier

		/// <summary>
		/// Leaves out the catalog and the schema.
		/// </summary>
		public override object[] ContractIdentifier(string typeName, object[] fullIdentifier)
		{
			int length = GetIdentifierLength(typeName);
			if (fullIdentifier == null || fullIdentifier.Length != length)
				throw new ArgumentException(string.Format("A {0} identifier has {1} parts", typeName, length), "fullIdentifier");
			object[] identifier = new object[Math.Max(length - 2, 0)];
			Array.Copy(fullIdentifier, length - identifier.Length, identifier, 0, identifier.Length);
			return identifier;
		} // ContractIdentifier

		/// <summary>
		/// The number of parts of a full identifier: catalog, schema and the names down to the
		/// object's own.
		/// </summary>
		private static int GetIdentifierLength(string typeName)
		{
			switch (typeName)
			{
				case TurboDBDataObjectTypes.Root:
					return 0;
				case TurboDBDataObjectTypes.Table:
				case TurboDBDataObjectTypes.StoredProcedure:
				case TurboDBDataObjectTypes.Function:
					return 3;
				case TurboDBDataObjectTypes.Column:
				case TurboDBDataObjectTypes.Index:
				case TurboDBDataObjectTypes.ForeignKey:
				case TurboDBDataObjectTypes.StoredProcedureParameter:
				case TurboDBDataObjectTypes.StoredProcedureColumn:
				case TurboDBDataObjectTypes.FunctionParameter:
				case TurboDBDataObjectTypes.FunctionColumn:
					return 4;
				case TurboDBDataObjectTypes.IndexColumn:
				case TurboDBDataObjectTypes.ForeignKeyColumn:
					return 5;
				default:
					throw new NotSupportedException(string.Format("Object type '{0}'", typeName));
			}
		} // GetIdentifierLength
	} // class TurboDBDataObjectIdentifierResolver
}
