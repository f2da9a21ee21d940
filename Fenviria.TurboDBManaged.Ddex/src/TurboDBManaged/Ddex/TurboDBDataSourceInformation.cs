using Microsoft.VisualStudio.Data.AdoDotNet;
using Microsoft.VisualStudio.Data;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Adds data source information to a ADO.NET TurboDB 
	/// data source.
	/// </summary>
	/// <remarks>
	/// The main function of this class is to expose metastiginformation 
	/// of a specific TurboDB ADO.NET data source that is needed by the 
	/// VS IDE by calling the AddProperty method defined in the base class.
	/// </remarks>
	internal class TurboDBDataSourceInformation : AdoDotNetDataSourceInformation
	{

		/// <summary>
		/// Initializes a new instance of the TurboDBDataSourceInformation class.
		/// </summary>
		/// <param name="connection">The connection with which the instance 
		/// of this class is associated.</param>
		public TurboDBDataSourceInformation(DataConnection connection)
			: base(connection)
		{
			// Specifies whether the data source supports referring to
			// database catalogs. 
			AddProperty("CatalogSupported", false);
			// Specifies whether the data source supports the use of
			// database catalogs in DML statements.
			AddProperty("CatalogSupportedInDml", false);
			// Gets the string that the data source uses to separate
			// identiferies used to name a catalog in a DML statement.
			AddProperty("CatalogSeparator", "");
			// Specifies whether the data source supports renaming
			// columns.
			AddProperty("ColumnAliasSupported", true);
			// Specifies whether the data source supports referring to
			// database Columns.
			AddProperty("ColumnSupported", true);
			// Gets a friendly name for the data source
			AddProperty("DataSourceName", "TurboDBManaged");
			// Gets the name of the database catalog used by default with
			// the data source.
			AddProperty("DefaultCatalog", null);
			// Gets the name of the database schema used by default with
			// the data source.
			AddProperty("DefaultSchema", null);
			// Gets the open quote characters that the data source uses when
			// quoting reserved words as identifiers.
			AddProperty("IdentifierOpenQuote", "[");
			// Gets the close quote characters that the data source uses when
			// quoting reserved words as identifiers.
			AddProperty("IdentifierCloseQuote", "]");
			// Gets the string that the data source uses to identify a parameter
			// in a complex command syntax such as a DML statements or
			// procedure calls.
			AddProperty("ParameterPrefix", "@");
			// Gets a value that specifies whether a parameter prefix is
			// included in a parameter's name. 
			AddProperty("ParameterPrefixInName", false);

			// Specifies whether the data source supports stored 
			// procedures.
			AddProperty("ProcedureSupported", true);
			// Specifies whether the data source supports referring to
			// database schemas.
			AddProperty("SchemaSupported", false);
			// Specifies whether the data source supports the use of
			// database schemas in DML statements.
			AddProperty("SchemaSupportedInDml", false);
			// Gets the string that the data source uses to separate
			// identifiers used to name a schema in DML statements.
			AddProperty("SchemaSeparator", ".");
			// Gets the string that the data source uses to separate
			// identiferies used to specify a linked server on another
			// computer.
			AddProperty("ServerSeparator", ".");
			// Specifies wherther the data source supports Command.CommandTimeout.
			AddProperty("SupportsCommandTimeout", false);
			// Gets a value that indicates whethe the data source supports ISO
			// compliant SQL Syntax.
			AddProperty("SupportsAnsi92Sql", true);
			// Gets a value that indicates whether the data source supports
			// identifiers consisting of multiple parts.
			AddProperty("SupportsQuotedIdentifierParts", true);
			// Specifies whether the data source supports renaming
			// tables.
			AddProperty("TableAliasSupported", true);
			// Specifies whether the data source supports referring to
			// database tables.
			AddProperty("TableSupported", true);
			// Specifies whether the data source supports the concept
			// of database users.
			AddProperty("UserSupported", false);
			// Specifies whether the data source supports referring to
			// database views.
			AddProperty("ViewSupported", false);

			// Specifies whether the data source is a desktop data source
			// or not.
			AddProperty("DeskTopDataSource", true);
			// Specifies whether the data source is a local database or not.
			AddProperty("LocalDatabase", true);
		} // Constructor
	} // class TurboDBDataSourceInformation
}
