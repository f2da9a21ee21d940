/*
 * Implements the provider's connection object on top of the standard ADO.NET DbConnection base,
 * for a file-based database whose sessions come from a process-wide connection pool. Construction
 * records license data once per process, and Open checks it before asking the pool for a session;
 * if the database is encrypted, a PasswordNeeded handler can supply passwords until one works or
 * the handler gives up. The connection string getter and setter turn the settings fields into
 * key/value text and back, and Open, CreateDatabase and CloseDatabase use those fields. GetSchema
 * answers the standard metadata collections from the open session, from static type tables, or by
 * running queries through TurboDBCommand and reading the reader's schema table. Static helpers map
 * between provider column types, DbType values and CLR types, and the schema tables and the
 * command and parameter classes use them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.IO;
using Fenviria.Utilities;
using System.Collections.Generic;
using System.Security.Policy;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// The connection class. It derives from DbConnection so that generic ADO.NET code and
    /// factories can use it. The designer attribute names its design-time type by
    /// assembly-qualified string, so that assembly is loaded only by design tools. Clone makes a
    /// new connection that shares only the data source.
    /// </summary>
    [ToolboxItem(true)]
    [Designer("Fenviria.TurboDBManaged.Design.TurboDBConnectionDesigner, Fenviria.TurboDB.Managed20.Designer")]
    public sealed class TurboDBConnection : DbConnection, ICloneable
    {
        /// <summary>
        /// Path or name of the database file. It is set by SetDataSource, by the DataSource key of
        /// the connection string, or by ChangeDatabase, and is read by Open, CreateDatabase and
        /// CloseDatabase.
        /// </summary>
        private string databaseName = "";
        /// <summary>
        /// Directory for temporary files. It is handed to the session after Open, and Open also
        /// uses it as the log directory when no log directory is set yet.
        /// </summary>
        private string temporaryDirectory = "";
        /// <summary>
        /// It starts as true for a new connection, but the connection string setter resets it to
        /// false before parsing, so a connection string without an Exclusive key gives
        /// non-exclusive access.
        /// </summary>
        private bool exclusive = true;
        /// <summary>
        /// Timeout in seconds, passed to the pool on Open. 20 is the value the connection string
        /// getter treats as the default and leaves out.
        /// </summary>
        private int timeOut = 20;
        /// <summary>
        /// The encryption used when CreateDatabase builds a new file. After a successful Open it is
        /// overwritten with the encryption read from the opened catalog.
        /// </summary>
        private EncryptionType encryptionType = EncryptionType.None;
        /// <summary>
        /// Cache size in megabytes, passed to the pool when a session is requested in Open.
        /// </summary>
        private int cacheSizeMB = 100;

        /// <summary>
        /// Static, so one read of license data serves every connection in the process.
        /// RetrieveLicense sets it after its first call whether or not a license was found.
        /// </summary>
        private static bool licenseRetrieved;
        /// <summary>
        /// License data shared by all instances. The ProductEdition and license name properties
        /// read it directly.
        /// </summary>
        private static FenviriaLicense license;
        /// <summary>
        /// Static flag set only after CheckLicense has passed every test. Each later Open then
        /// skips the evaluation. RetrieveLicense clears it on the first read.
        /// </summary>
        private static bool licenseChecked;
        private bool readOnly;
        /// <summary>
        /// Current connection state. It changes only through OnStateChange, which also decides
        /// whether StateChange is raised.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// The pooled session while the connection is open, and null otherwise. CreateDatabase uses
        /// it briefly for its own session and sets it back to null.
        /// </summary>
        private LocalSession session;
        /// <summary>
        /// The password used for Open and CreateDatabase. It can come from SetPassword, the
        /// Password key, or a PasswordNeeded handler during a retry in Open.
        /// </summary>
        private string password;
        /// <summary>
        /// When true, the connection string getter appends the password. It is set only through the
        /// Persist Security Info key.
        /// </summary>
        private bool persistSecurityInfo;
        private TurboDBPasswordNeededEventHandler passwordNeeded;
        /// <summary>
        /// The transaction created by the latest BeginDbTransaction. Commands reach it through the
        /// internal CurrentTransaction property.
        /// </summary>
        private TurboDBTransaction currentTransaction;
        private TurboDBLogEvent eventLogged;

        /// <summary>
        /// Key names used by the connection string getter and setter. The setter matches them
        /// case-insensitively with the invariant culture, so "datasource" and "DataSource" are the
        /// same key. The last key contains spaces and must be written with them.
        /// </summary>
        const string connStrDataSourceName = "DataSource";
        const string connStrExclusiveName = "Exclusive";
        const string connStrReadOnlyName = "ReadOnly";
        const string connStrPassword = "Password";
        const string connStrTempDirName = "TempDirectory";
        const string connStrTimeOutName = "TimeOut";
        const string connStrSavePassword = "Persist Security Info";

        /// <summary>
        /// Initializes a new instance of the TurboDBConnection class.
        /// </summary>
        public TurboDBConnection()
        {
            // GetCallingAssembly returns the assembly whose code called this constructor, normally
            // the application, and RetrieveLicense looks for license resources in that assembly.
            RetrieveLicense(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Takes the assembly explicitly. When code inside this library creates a connection,
        /// GetCallingAssembly would report this library instead of the application.
        /// </summary>
        internal TurboDBConnection(Assembly callingAssembly)
        {
            RetrieveLicense(callingAssembly);
        }

        /// <summary>
        /// Initializes a new instance of the TurboDBConnection class.
        /// </summary>
        public TurboDBConnection(string dataSource)
        {
            // The license is read before the data source is stored. Storing the data source does
            // not open anything; Open must still be called.
            RetrieveLicense(Assembly.GetCallingAssembly());
            SetDataSource(dataSource);
        }

        #region Schema Support

        /// <summary>
        /// Appends one row to the DataTypes table built by GetDataTypes. The array positions must
        /// match the order in which GetDataTypes adds its columns, so a new parameter means
        /// changing both places in the same order. DbType and ProviderDbType both come from
        /// turboDBType, through MapTurboDBTypeToDbType and an int cast. NativeDataType is always
        /// DBNull.
        /// </summary>
        private void AddSchemaDataTypesRow(
            DataTable table,
            TurboDBType turboDBType,
            long columnSize,
            string createFormat,
            string createParameters,
            string dataType,
            bool isAutoincrementable,
            bool isBestMatch,
            bool isCaseSensitive,
            bool isFixedLength,
            bool isFixedPrecisionScale,
            bool isLong,
            bool isNullable,
            bool isSearchable,
            bool isSearchableWithLike,
            bool isUnsigned,
            object maximumScale,
            object minimumScale,
            bool isConcurrencyType,
            bool isLiteralsSupported,
            string literalPrefix,
            string literalSuffix
            )
        {
            DataRowCollection rows = table.Rows;
            // DataRowCollection.Add with an object array fills the columns by position, not by
            // name.
            rows.Add(new object[] {
										turboDBType.ToString(),	//					TypeName
										MapTurboDBTypeToDbType(turboDBType),	//	DbType
										(int)turboDBType,			//				ProviderDbType
										columnSize,						//			ColumnSize
										createFormat,     //								CreateFormat
										createParameters,    //						CreateParameters
										dataType,			//									DataType
										isAutoincrementable,//							IsAutoincrementable
										isBestMatch,      //									IsBestMatch
										isCaseSensitive,    //							IsCaseSensitive
										isFixedLength,    //									IsFixedLength
										isFixedPrecisionScale,//						IsFixedPrecisionScale
										isLong,           //									IsLong
										isNullable,       //									IsNullable
										isSearchable,     //									IsSearchable
										isSearchableWithLike,//							IsSearchableWithLike
										isUnsigned,    //									IsUnsigned
										maximumScale,//						MaximumScale (short)
										minimumScale,//						MinimumScale (short)
										isConcurrencyType,//						IsConcurrencyType (shor
										isLiteralsSupported,//					IsLiteralsSupported
										literalPrefix,//								LiteralPrefix
										literalSuffix,//				LiteralSuffix
										DBNull.Value     //								NativeDataType
									});
        }

        /// <summary>
        /// Appends one row to the IndexColumns table. The nine values line up with the nine columns
        /// added by GetIndexColumns, and the catalog and schema parts are always DBNull. The only
        /// shown caller passes 0 for keyType.
        /// </summary>
        private void AddSchemaIndexColumnsRow(DataTable table, string tableName, string indexName, string columnName, int ordinal, ushort keyType)
        {
            DataRowCollection rows = table.Rows;
            rows.Add(new object[] {
								DBNull.Value, // CONSTRAINT_CATALOG,
								DBNull.Value, // CONSTRAINT_SCHEMA
								indexName,    // INDEX_NAME
								DBNull.Value, // INDEX_CATALOG
								DBNull.Value, // INDEX_SCHEMA
								tableName,    // TABLE_NAME
								columnName,   // COLUMN_NAME
								ordinal,      // ORDINAL_POSITION
								keyType       // KeyType

            });
        }

        /// <summary>
        /// Builds one ProcedureParameters row. With a null pi, the row describes the routine's
        /// result: its type comes from the result domain, it takes the routine's name, and its mode
        /// is Out. Otherwise the row describes the parameter pi at the given 1-based position.
        /// </summary>
        private void AddSchemaParametersRow(DataTable table, RoutineInfo fi, ParameterInfo pi, int position)
        {
            TurboDBType domain;
            string parameterMode;
            string parameterName;

            if (pi == null)
            {
                domain = fi.resultDomain.BaseType;
                parameterName = fi.name;
                parameterMode = Fenviria.TurboDBManaged.ParameterInfo.ParameterDirection.Out.ToString();
            }
            else
            {
                domain = pi.Domain.BaseType;
                // The mode text is the ToString of pi.Directory.
                parameterMode = pi.Directory.ToString();
                // Unnamed parameters get a name built from their position. For example, an unnamed
                // third parameter becomes "P3".
                parameterName =
                    String.IsNullOrEmpty(pi.Name)
                        ? String.Format("P{0}", position)
                        : pi.Name;
            }

            int characterMaximumLength;

            // The character length depends on the base type. Fixed string types report the
            // declared MaxLength of their StringDomain, the memo and blob types report
            // int.MaxValue as unbounded, and every other type reports 0.
            switch (domain)
            {
                case TurboDBType.String:
                case TurboDBType.WideString:
                    // The cast to StringDomain relies on a String or WideString base type always
                    // coming with a StringDomain.
                    StringDomain datatype = (StringDomain)pi.Domain;
                    characterMaximumLength = datatype.MaxLength;
                    break;
                case TurboDBType.Memo:
                case TurboDBType.WideMemo:
                case TurboDBType.Blob:
                    characterMaximumLength = int.MaxValue;
                    break;
                default:
                    characterMaximumLength = 0;
                    break;
            }

            int characterOctetLength;
            // The octet length counts two bytes per character for the wide types. For example, a
            // WideString with MaxLength 40 reports 40 characters and 80 octets, while a String
            // with MaxLength 40 reports 40 for both.
            switch (domain)
            {
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    characterOctetLength = 2 * characterMaximumLength;
                    break;
                default:
                    characterOctetLength = characterMaximumLength;
                    break;
            }

            DataRowCollection rows = table.Rows;
            // The values follow the column order set up in GetProcedureParameters, and is_result
            // and as_locator are always "NO". Numeric, collation and interval details are not
            // filled and stay DBNull.
            rows.Add(new object[] {
                DBNull.Value,            // specific_catalog
                DBNull.Value,            // specific_schema
                fi.name,                 // specific_name
                fi.IsProcedure?"PROCEDURE":"FUNCTION",// routine_type
                position,                // ordinal_position
                parameterMode,           // parameter_mode
                "NO",                    // is_result
                "NO",                    // as_locator
                parameterName,           // parameter_name
                domain.ToString(),       // data_type
                characterMaximumLength,  // character_maximum_length
                characterOctetLength,    // character_octet_length
                DBNull.Value,            // collation_catalog
                DBNull.Value,            // collation_schema
                DBNull.Value,            // collation_name
                DBNull.Value,            // character_set_catalog
                DBNull.Value,            // character_set_schema
                DBNull.Value,            // character_set_name
                DBNull.Value,            // numeric_precision
                DBNull.Value,            // numeric_precision_radix
                DBNull.Value,            // numeric_scale
                DBNull.Value,            // datetime_precision
                DBNull.Value,            // interval_type
                DBNull.Value,            // interval_precision
            });
        }

        /// <summary>
        /// With no collection name, the result is the list of supported collections, as the
        /// DbConnection contract expects.
        /// </summary>
        public override DataTable GetSchema()
        {
            return GetSchema(DbMetaDataCollectionNames.MetaDataCollections);
        }

        /// <summary>
        /// Passing null restrictions makes every GetRestrictionValue lookup return null, so the
        /// collection is not filtered.
        /// </summary>
        public override DataTable GetSchema(string collectionName)
        {
            return GetSchema(collectionName, null);
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive collection name. Both ForeignKeys and
        /// ForeignKeyColumns use GetForeignKeys; the flag adds one row per key column. Any other
        /// name, including null, throws NotSupportedException. The collections that read tables or
        /// routines go through Session, so they need an open connection.
        /// </summary>
        public override DataTable GetSchema(string collectionName, string[] restrictions)
        {
            switch (collectionName)
            {
                case "MetaDataCollections":
                    return GetMetaCollections();
                case "DataTypes":
                    return GetDataTypes();
                case "DataSourceInformation":
                    return GetDataSourceInformation();
                case "ReservedWords":
                    return GetReservedWords();
                case "Restrictions":
                    return GetRestrictions();
                case "Columns":
                    return GetColumns(restrictions);
                case "ForeignKeys":
                    return GetForeignKeys(restrictions, false);
                case "ForeignKeyColumns":
                    return GetForeignKeys(restrictions, true);
                case "IndexColumns":
                    return GetIndexColumns(restrictions);
                case "Indexes":
                    return GetIndexes(restrictions);
                case "ProcedureColumns":
                    return GetProcedureColumns(restrictions);
                case "Procedures":
                    return GetProcedures(restrictions);
                case "ProcedureParameters":
                    return GetProcedureParameters(restrictions);
                case "Tables":
                    return GetTables(restrictions);

                default:
                    throw new NotSupportedException(string.Format("Schema collection '{0}'", collectionName));
            }
        }

        private DataTable GetDataSourceInformation()
        {
            DataTable table = new DataTable("DataSourceInformation");
            table.Columns.Add("CompositeIdentifierSeparatorPattern", typeof(string));
            table.Columns.Add("DataSourceProductName", typeof(string));
            table.Columns.Add("DataSourceProductVersion", typeof(string));
            table.Columns.Add("DataSourceProductVersionNormalized", typeof(string));
            table.Columns.Add("GroupByBehavior", typeof(GroupByBehavior));
            table.Columns.Add("IdentifierPattern", typeof(string));
            table.Columns.Add("IdentifierCase", typeof(IdentifierCase));
            table.Columns.Add("OrderByColumnsInSelect", typeof(bool));
            table.Columns.Add("ParameterMarkerFormat", typeof(string));
            table.Columns.Add("ParameterMarkerPattern", typeof(string));
            table.Columns.Add("ParameterNameMaxLength", typeof(int));
            table.Columns.Add("ParameterNamePattern", typeof(string));
            table.Columns.Add("QuotedIdentifierPattern", typeof(string));
            table.Columns.Add("QuotedIdentifierCase", typeof(IdentifierCase));
            table.Columns.Add("StatementSeparatorPattern", typeof(string));
            table.Columns.Add("StringLiteralPattern", typeof(string));
            table.Columns.Add("SupportedJoinOperators", typeof(SupportedJoinOperators));


            // Two forms of the same version: plain, and zero-padded so that versions sort as text.
            // For example, major 4, minor 2, build 15 gives "4.2.15" and "04.02.015".
            string serverVersion1 = string.Format("{0}.{1}.{2}",
                VersionInfo.MajorVersion,
                VersionInfo.MinorVersion,
                VersionInfo.BuildVersion);

            string serverVersion2 = string.Format("{0:00}.{1:00}.{2:000}",
                VersionInfo.MajorVersion,
                VersionInfo.MinorVersion,
                VersionInfo.BuildVersion);

            DataRowCollection rows = table.Rows;
            rows.Add(new object[]
						{
							".",								//CompositeIdentifierSeperatorPattern
							"TurboDB Managed",	//	DataSourceName
							serverVersion1,//			DataSourceProductVersion
							serverVersion2,//	DataSourceProductVersionNormalized
							GroupByBehavior.ExactMatch,//GroupByBehavior
							"[A-Za-z0-9_#$]*",//IdentifierPattern
							IdentifierCase.Insensitive,//IdentifierCase
							true,//OrderByColumnsInSelect
							"{0}",//	ParameterMarkerFormat
							"@([A-Za-z0-9_$#]*)",//ParameterMarkerPattern
							40,//			ParameterNameMaxLength
							"[A-Za-z0-9_#$]*",//ParameterNamePattern
							"([^\"]|\"\")*",//	QuotedIdentifierPattern
							IdentifierCase.Insensitive,//QoutedIdentifierCase
							";",//			StatementSeparatorPattern
							"'([^']|'')*'",//						StringLiteralPattern

							SupportedJoinOperators.Inner|
							SupportedJoinOperators.LeftOuter|
							SupportedJoinOperators.RightOuter|
							SupportedJoinOperators.FullOuter
						});
            return table;
        }

        /// <summary>
        /// Restriction 2 selects a table and restriction 3 a column; a null or empty value matches
        /// everything. The column metadata is not read from the catalog. For each matching table, a
        /// "select *" query is run and its reader's schema table is copied, so every table read
        /// costs one query.
        /// </summary>
        private DataTable GetColumns(string[] restrictionValues)
        {
            string tableName = GetRestrictionValue(restrictionValues, 2);
            string columnName = GetRestrictionValue(restrictionValues, 3);

            DataTable table = new DataTable("Columns");
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("table_name", typeof(string));
            table.Columns.Add("column_name", typeof(string));
            table.Columns.Add("ordinal_position", typeof(short));
            table.Columns.Add("column_default", typeof(string));
            table.Columns.Add("is_nullable", typeof(bool));
            table.Columns.Add("data_type", typeof(string));
            table.Columns.Add("character_maximum_length", typeof(int));
            table.Columns.Add("numeric_precision", typeof(byte));
            table.Columns.Add("numeric_scale", typeof(int));

            // GetTableNames asserts that the connection is open, so this collection fails on a
            // closed connection.
            string[] tableNames = GetTableNames();

            foreach (string name in tableNames)
            {
                if (String.IsNullOrEmpty(tableName) || tableName == name)
                {
                    // The table name is put in double quotes, and embedded quotes are doubled. For
                    // example, a table named ab"c is queried as "ab""c".
                    TurboDBDataReader reader =
                        new TurboDBCommand(
                            string.Format("select * from \"{0}\"", name.Replace("\"", "\"\"")), this).ExecuteReader();

                    DataTable schema = reader.GetSchemaTable();

                    foreach (DataRow row in schema.Rows)
                    {
                        // The column filter compares names exactly and with case.
                        if (!String.IsNullOrEmpty(columnName) && columnName != (string)row["ColumnName"])
                            continue;
                        DataRowCollection rows = table.Rows;
                        rows.Add(new object[] {
                            DBNull.Value,           // table_catalog
                            DBNull.Value,           // table_schema
                            name,                   // table_name
                            row["ColumnName"],      // column_name
                            (int)row["ColumnOrdinal"] + 1,   // ordinal_position
                            DBNull.Value,           // column_default
                            row["AllowDBNull"],     // is_nullable
                            ((TurboDBType)row["ProviderType"]).ToString(),  // data_type
                            row["ColumnSize"],      // character_maximum_length
                            row["NumericPrecision"],// numeric_precision
                            row["NumericScale"],    // numeric_scale
                        });
                    }

                    // Each table's reader is closed before the next table is queried.
                    reader.Close();
                }
            }

            return table;
        }

        /// <summary>
        /// Builds the static DataTypes collection: one row per provider column type through
        /// AddSchemaDataTypesRow. It needs no session, so it works on a closed connection. The
        /// column order here is the order AddSchemaDataTypesRow fills.
        /// </summary>
        private DataTable GetDataTypes()
        {
            DataTable table = new DataTable("DataTypes");
            table.Columns.Add("TypeName", typeof(string));
            table.Columns.Add("DbType", typeof(int));
            table.Columns.Add("ProviderDbType", typeof(int));
            table.Columns.Add("ColumnSize", typeof(long));
            table.Columns.Add("CreateFormat", typeof(string));
            table.Columns.Add("CreateParameters", typeof(string));
            table.Columns.Add("DataType", typeof(string));
            table.Columns.Add("IsAutoincrementable", typeof(bool));
            table.Columns.Add("IsBestMatch", typeof(bool));
            table.Columns.Add("IsCaseSensitive", typeof(bool));
            table.Columns.Add("IsFixedLength", typeof(bool));
            table.Columns.Add("IsFixedPrecisionScale", typeof(bool));
            table.Columns.Add("IsLong", typeof(bool));
            table.Columns.Add("IsNullable", typeof(bool));
            table.Columns.Add("IsSearchable", typeof(bool));
            table.Columns.Add("IsSearchableWithLike", typeof(bool));
            table.Columns.Add("IsUnsigned", typeof(bool));
            table.Columns.Add("MaximumScale", typeof(short));
            table.Columns.Add("MinimumScale", typeof(short));
            table.Columns.Add("IsConcurrencyType", typeof(short));
            table.Columns.Add("IsLiteralsSupported", typeof(bool));
            table.Columns.Add("LiteralPrefix", typeof(string));
            table.Columns.Add("LiteralSuffix", typeof(string));
            table.Columns.Add("NativeDataType", typeof(string));


            // AutoInc uses the "id index description" parameters in its create format and is the
            // only type marked auto-incrementable. It is not nullable and maps to Int32 like
            // Integer.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.AutoInc,
                7,              // ColumnSize,	
                "AUTOINC('{0}')",	//							CreateFormat,
                "id index description",		//					CreateParameters,
                "System.Int32",			//						DataType,
                true,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                false,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                0,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            // Blob, Memo and WideMemo report int.MaxValue (2147483647) as their column size and
            // are marked long and not searchable.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.Blob,
                2147483647,              // ColumnSize,	
                "LONGVARBINARY",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Byte[]",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                true,					//						IsLong
                true,					//						IsNullable,
                false,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Boolean,
                4,              // ColumnSize,	
                "BOOLEAN",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Boolean",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Byte,
                3,              // ColumnSize,	
                "BYTE",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Byte",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                0,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Date,
                10,              // ColumnSize,	
                "DATE",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.DateTime",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.DateTime,
                23,              // ColumnSize,	
                "TIMESTAMP",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.DateTime",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                false,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            // Enum values are created from a value list and reported as System.Enum, although
            // MapTurboDBTypeToType maps Enum columns to string.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.Enum,
                40,              // ColumnSize,	
                "ENUM({0})",	//							CreateFormat,
                "value list",		//					CreateParameters,
                "System.Enum",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            // Float is the only type with a scale range here: 0 to 13, passed as the "scale"
            // parameter of its create format.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.Float,
                19,              // ColumnSize,	
                "DOUBLE PRECISION({0})",	//							CreateFormat,
                "scale",		//					CreateParameters,
                "System.Double",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                false,					//						IsUnsigned
                13,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Guid,
                38,              // ColumnSize,	
                "GUID",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Guid",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Integer,
                10,              // ColumnSize,	
                "INTEGER",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Int32",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                false,					//						IsUnsigned
                0,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.LargeInt,
                19,              // ColumnSize,	
                "BIGINT",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Int64",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                false,					//						IsUnsigned
                0,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            // Link and Relation take the parent table as their create parameter. Link reports
            // Int32 and Relation reports String, and both map to DbType.String in
            // MapTurboDBTypeToDbType.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.Link,
                80,              // ColumnSize,	
                "LINK('{0}')",	//							CreateFormat,
                "parent table",		//					CreateParameters,
                "System.Int32",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Memo,
                2147483647,              // ColumnSize,	
                "LONGVARCHAR",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.String",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                true,					//						IsLong
                true,					//						IsNullable,
                false,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.Relation,
                255,              // ColumnSize,	
                "RELATION('{0}')",	//							CreateFormat,
                "parent table",		//					CreateParameters,
                "System.String",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                true,					//						IsLong
                true,					//						IsNullable,
                false,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.SmallInt,
                5,              // ColumnSize,	
                "SMALLINT",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.Int16",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                true,					//						IsFixedLength,
                true,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                false,					//						IsUnsigned
                0,						//						MaximumScale (short)
                0,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "",						//						LiteralPrefix
                ""						//						LiteralSuffix
                );

            // The string types take a length parameter up to the reported size of 1024 and are the
            // only types marked searchable with LIKE.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.String,
                1024,              // ColumnSize,	
                "CHAR({0})",	//							CreateFormat,
                "length",		//					CreateParameters,
                "System.String",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                true,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                true,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            // The Time precision parameter picks the smallest unit stored, from 1 for hours to 4
            // for milliseconds, as given in the create-parameters text.
            AddSchemaDataTypesRow(
                table,
                TurboDBType.Time,
                12,              // ColumnSize,	
                "TIME PRECISION({0})",	//							CreateFormat,
                "precision (1=hours, 2=minutes, 3=seconds, 4=milliseconds)",		//					CreateParameters,
                "System.DateTime",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                false,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.WideMemo,
                2147483647,              // ColumnSize,	
                "LONGVARWCHAR",	//							CreateFormat,
                "",		//					CreateParameters,
                "System.String",			//						DataType,
                false,					//						IsAutoincrementable,
                false,					//						IsBestMatch,
                true,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                true,					//						IsLong
                true,					//						IsNullable,
                false,					//						IsSearchable,
                false,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            AddSchemaDataTypesRow(
                table,
                TurboDBType.WideString,
                1024,              // ColumnSize,	
                "WCHAR({0})",	//							CreateFormat,
                "length",		//					CreateParameters,
                "System.String",			//						DataType,
                false,					//						IsAutoincrementable,
                true,					//						IsBestMatch,
                true,					//						IsCaseSensitive,
                false,					//						IsFixedLength,
                false,					//						IsFixedPrecisionScale,
                false,					//						IsLong
                true,					//						IsNullable,
                true,					//						IsSearchable,
                true,					//						IsSearchableWithLike,
                true,					//						IsUnsigned
                DBNull.Value,						//						MaximumScale (short)
                DBNull.Value,						//						MinimumScale (short)
                false,					//						IsConcurrencyType (short)
                true,					//						IsLiteralsSupported
                "'",						//						LiteralPrefix
                "'"						//						LiteralSuffix
                );

            return table;
        }

        /// <summary>
        /// Adds ForeignKeys rows for one key. Without includeColumns, one row per key is added,
        /// matching the nine columns GetForeignKeys creates in that mode. With includeColumns, both
        /// comma-separated specifications are split and one row per local column is added, paired
        /// with the referenced column at the same position. For example, "A,B" against "X,Y" gives
        /// (A, 1, X) and (B, 2, Y).
        /// </summary>
        private void AddSchemaForeignKeyRow(DataTable table, string constraint_name, string table_name, string columns, string reference_table_name, string reference_columns, bool includeColumns)
        {
            if (includeColumns)
            {
                char[] separators = new char[] { ',' };
                string[] localColumns = columns.Split(separators);
                string[] referenceColumns = reference_columns.Split(separators);


                // The ordinal starts at 1 and the array index is i-1, so ordinal_position is the
                // column's 1-based place in the key. The loop assumes the referenced list has at
                // least as many entries as the local one.
                for (int i = 1; i <= localColumns.Length; i++)
                {
                    DataRowCollection rows = table.Rows;
                    rows.Add(new object[] {
                                             DBNull.Value,           // constraint_catalog
                                             DBNull.Value,           // constraint_schema
                                             constraint_name,   // constraint_name
                                             DBNull.Value,           // table_catalog
                                             DBNull.Value,           // table_schema
                                             table_name,             // table_name
                                             localColumns[i-1],      // column_name
                                             i,  // ordinal_position
                                             DBNull.Value,   // referenced_table_catalog
                                             DBNull.Value,   // referenced_table_schema
                                             reference_table_name,  // referenced_table_name
                                             referenceColumns[i-1]   // referenced_column_name
                    });
               }
            }
            else
            {
                DataRowCollection rows = table.Rows;
                rows.Add(new object[] {
                                          DBNull.Value,           // constraint_catalog
                                          DBNull.Value,           // constraint_schema
                                          constraint_name,   // constraint_name
                                          DBNull.Value,           // table_catalog
                                          DBNull.Value,           // table_schema
                                          table_name,             // table_name
                                          DBNull.Value,           // referenced_table_catalog
                                          DBNull.Value,           // referenced_table_schema
                                          reference_table_name,  // referenced_table_name
                                      });
            }
 
        }

        /// <summary>
        /// Restriction 2 names the table and restriction 3 the constraint. Rows are produced only
        /// when a table name is given and Session finds that table; otherwise the table comes back
        /// with columns and no rows. includeColumns adds the column_name, ordinal_position and
        /// referenced_column_name columns, which AddSchemaForeignKeyRow fills in the same mode.
        /// </summary>
        private DataTable GetForeignKeys(string[] restrictionValues, bool includeColumns)
        {
            string tableName = GetRestrictionValue(restrictionValues, 2);
            string constraintName = GetRestrictionValue(restrictionValues, 3);

            DataTable table = new DataTable("ForeignKeys");
            table.Columns.Add("constraint_catalog", typeof(string));
            table.Columns.Add("constraint_schema", typeof(string));
            table.Columns.Add("constraint_name", typeof(string));
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("table_name", typeof(string));
            if (includeColumns) {
                table.Columns.Add("column_name", typeof(string));
                table.Columns.Add("ordinal_position", typeof(int));
            }
            table.Columns.Add("referenced_table_catalog", typeof(string));
            table.Columns.Add("referenced_table_schema", typeof(string));
            table.Columns.Add("referenced_table_name", typeof(string));
            if (includeColumns)
            {
                table.Columns.Add("referenced_column_name", typeof(string));
            }

            // A null table restriction skips the session lookup entirely. An empty string is still
            // passed to GetTable.
            Table tbl = tableName == null ? null : Session.GetTable(tableName);

            if (tbl!=null)
            {
                foreach (ForeignKey fk in tbl.ForeignKeys)
                {
                    if (string.IsNullOrEmpty(constraintName) || fk.Name == constraintName)
                    {
                        AddSchemaForeignKeyRow(table, fk.Name, tbl.Name, fk.IndexSpecification, fk.ParentTableName, fk.ParentIndexSpecification, includeColumns);
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Lists the indexes of one table, given by restriction 2, optionally narrowed to one index
        /// name by restriction 3. As with foreign keys, no table name means no rows. The primary
        /// key is worked out first so that each index row can be marked against it.
        /// </summary>
        private DataTable GetIndexes(string[] restrictionValues)
        {
            string tableName = GetRestrictionValue(restrictionValues, 2);
            string indexName = GetRestrictionValue(restrictionValues, 3);

            DataTable table = new DataTable("Indexes");
            table.Columns.Add("constraint_catalog", typeof(string));
            table.Columns.Add("constraint_schema", typeof(string));
            table.Columns.Add("constraint_name", typeof(string));
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("table_name", typeof(string));
            table.Columns.Add("is_unique", typeof(bool));
            table.Columns.Add("is_primary", typeof(bool));

            Table tbl = tableName == null ? null : Session.GetTable(tableName);

            if (tbl != null)
            {
                // The primary index is the declared primary key's index if the table has one.
                // Otherwise it is the index found for a one-level AutoInc definition on the
                // record-id column, if the table has such a column. Otherwise there is none, and
                // no row is marked primary.
                Index primaryKey;
                if (tbl.PrimaryKey != null)
                {
                    primaryKey = tbl.PrimaryKey.Index;
                }
                else if (tbl.RecordIdColDef != null)
                {
                    IndexVector indexVector = new IndexVector();
                    // The lookup vector describes the record-id column by column index, type and
                    // buffer size, so FindIndexForDefinition can match an existing index built on
                    // just that column.
                    indexVector.AddLevel((short)tbl.RecordIdColDef.ColumnIndex, TurboDBType.AutoInc, (short)tbl.RecordIdColDef.BufferSize, false);
                    primaryKey = tbl.FindIndexForDefinition(indexVector, false, false, true);
                }
                else
                {
                    primaryKey = null;
                }

                foreach (Index i in tbl.Indexes)
                {
                    if (!string.IsNullOrEmpty(indexName) && i.Name != indexName)
                        continue;
                    DataRowCollection rows = table.Rows;
                    // The primary index is reported as unique even when its IsUnique flag is
                    // false, because a primary key identifies rows uniquely.
                    rows.Add(new object[] {
                                            DBNull.Value,           // constraint_catalog
                                            DBNull.Value,           // constraint_schema
                                            i.Name,   // constraint_name
                                            DBNull.Value,           // table_catalog
                                            DBNull.Value,           // table_schema
                                            tbl.Name,             // table_name
                                            i.IsUnique || i == primaryKey,         // is_unique
                                            i == primaryKey       // is_primary
                    });
                }
            }


            return table;
        }

        /// <summary>
        /// Restrictions 2, 3 and 4 select the table, the index and the column. Only indexes whose
        /// Definition is an IndexVector are expanded, one row per level; any other kind of
        /// definition contributes no rows. No table name means no rows.
        /// </summary>
        private DataTable GetIndexColumns(string[] restrictionValues)
        {
            string tableName = GetRestrictionValue(restrictionValues, 2);
            string indexName = GetRestrictionValue(restrictionValues, 3);
            string columnName = GetRestrictionValue(restrictionValues, 4);


            DataTable table = new DataTable("IndexColumns");
            table.Columns.Add("constraint_catalog", typeof(string));
            table.Columns.Add("constraint_schema", typeof(string));
            table.Columns.Add("constraint_name", typeof(string));
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("table_name", typeof(string));
            table.Columns.Add("column_name", typeof(string));
            table.Columns.Add("ordinal_position", typeof(string));
            table.Columns.Add("KeyType", typeof(ushort));

            Table tbl = tableName == null ? null : Session.GetTable(tableName);

            if (tbl != null)
            {
                foreach (Index ind in tbl.Indexes)
                {
                    if (string.IsNullOrEmpty(indexName) || ind.Name == indexName)
                    {
                        if (ind.Definition is IndexVector)
                        {
                            // The counter rises for every level before the column filter is
                            // applied, so a filtered row keeps its real place in the key. For
                            // example, with an index on (A, B) and column restriction B, the
                            // single row has ordinal 2.
                            int ordinalPosition = 0;


                            for (int j = 0; j < ((IndexVector)ind.Definition).Length; j++) {
                                ordinalPosition++;
                                // Each index level stores a column index, which is mapped to the
                                // column's name through the table's ColumnDefinitions.
                                string column = tbl.ColumnDefinitions[((IndexVector)ind.Definition)[j].ColumnIndex].Name;
                                if (string.IsNullOrEmpty(columnName) || column == columnName)
                                    AddSchemaIndexColumnsRow(table, tbl.Name, ind.Name, column, ordinalPosition, 0);
                            }
                        }
                    }
                }
            }
            
            return table;
        }

        /// <summary>
        /// Advertises the collections and, for each, how many restrictions it accepts and how many
        /// identifier parts its names have. The first five entries use the standard names from
        /// DbMetaDataCollectionNames, and GetSchema handles each of them.
        /// </summary>
        private DataTable GetMetaCollections()
        {
            DataTable table = new DataTable("MetaCollections");
            table.Columns.Add("CollectionName", typeof(string));
            table.Columns.Add("NumberOfRestrictions", typeof(int));
            table.Columns.Add("NumberOfIdentifierParts", typeof(int));

            DataRowCollection rows = table.Rows;
            rows.Add(new object[] { DbMetaDataCollectionNames.MetaDataCollections, 0, 0 });
            rows.Add(new object[] { DbMetaDataCollectionNames.DataSourceInformation, 0, 0 });
            rows.Add(new object[] { DbMetaDataCollectionNames.Restrictions, 0, 0 });
            rows.Add(new object[] { DbMetaDataCollectionNames.DataTypes, 0, 0 });
            rows.Add(new object[] { DbMetaDataCollectionNames.ReservedWords, 0, 0 });
            rows.Add(new object[] { "Tables", 4, 2 });
            rows.Add(new object[] { "Columns", 4, 4 });
            rows.Add(new object[] { "ForeignKeys", 4, 3 });
            rows.Add(new object[] { "Indexes", 4, 3 });
            rows.Add(new object[] { "IndexColumns", 5, 4 });
            rows.Add(new object[] { "Procedures", 4, 3 });
            rows.Add(new object[] { "ProcedureParameters", 5, 1 });

            return table;
        }

        /// <summary>
        /// Describes the restriction slots of each collection by position. The numbers here are the
        /// indexes that the Get methods pass to GetRestrictionValue: for example, Table is slot 2
        /// for Tables, Columns, Indexes and foreign keys, matching
        /// GetRestrictionValue(restrictionValues, 2) in those methods.
        /// </summary>
        private DataTable GetRestrictions()
        {
            DataTable table = new DataTable("Restrictions");
            table.Columns.Add(new DataColumn("CollectionName", typeof(string)));
            table.Columns.Add(new DataColumn("RestrictionName", typeof(string)));
            table.Columns.Add(new DataColumn("RestrictionDefault", typeof(string)));
            table.Columns.Add(new DataColumn("RestrictionNumber", typeof(int)));

            DataRowCollection rows = table.Rows;
            rows.Add(new object[] { "Tables", "Catalog", "", 0});
            rows.Add(new object[] { "Tables", "Schema", "", 1 });
            rows.Add(new object[] { "Tables", "Table", "", 2 });
            rows.Add(new object[] { "Tables", "TableType", "", 3 });

            rows.Add(new object[] { "Columns", "Catalog", "", 0 });
            rows.Add(new object[] { "Columns", "Schema", "", 1 });
            rows.Add(new object[] { "Columns", "Table", "", 2 });
            rows.Add(new object[] { "Columns", "Column", "", 3 });

            rows.Add(new object[] { "Indexes", "Database", "", 0 });
            rows.Add(new object[] { "Indexes", "Schema", "", 1 });
            rows.Add(new object[] { "Indexes", "Table", "", 2 });
            rows.Add(new object[] { "Indexes", "Name", "", 3 });

            rows.Add(new object[] { "IndexColumns", "Database", "", 0 });
            rows.Add(new object[] { "IndexColumns", "Schema", "", 1 });
            rows.Add(new object[] { "IndexColumns", "Table", "", 2 });
            rows.Add(new object[] { "IndexColumns", "ConstraintName", "", 3 });
            rows.Add(new object[] { "IndexColumns", "Column", "", 4 });

            rows.Add(new object[] { "ForeignKeys", "Database", "", 0 });
            rows.Add(new object[] { "ForeignKeys", "Schema", "", 1 });
            rows.Add(new object[] { "ForeignKeys", "Table", "", 2 });
            rows.Add(new object[] { "ForeignKeys", "ConstraintName", "", 3 });

            rows.Add(new object[] { "ForeignKeyColumns", "Catalog", "", 0 });
            rows.Add(new object[] { "ForeignKeyColumns", "Schema", "", 1 });
            rows.Add(new object[] { "ForeignKeyColumns", "Table", "", 2 });
            rows.Add(new object[] { "ForeignKeyColumns", "ConstraintName", "", 3 });

            return table;
        }

        /// <summary>
        /// The words come from a SqlParser built on the current session and are upper-cased, so the
        /// list does not depend on how the parser spells them. It needs an open session to
        /// construct the parser.
        /// </summary>
        private DataTable GetReservedWords()
        {
            DataTable table = new DataTable("ReservedWords");
            table.Columns.Add("ReservedWord", typeof(string));

            SqlParser p = new SqlParser(Session);
            foreach (string word in p.ReservedWords)
            {
                DataRowCollection rows = table.Rows;
                rows.Add(new object[] { word.ToUpper() });
            }

            return table;
        }

        /// <summary>
        /// Restriction 2 selects a routine by exact name. Only user routines from the main catalog
        /// are listed. The result columns of each routine are found by running it as a stored
        /// procedure and reading the schema table of the returned reader.
        /// </summary>
        private DataTable GetProcedureColumns(string[] restrictionValues)
        {
            string procedureName = GetRestrictionValue(restrictionValues, 2);

            DataTable table = new DataTable("ProcedureColumns");
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("routine_name", typeof(string));
            table.Columns.Add("column_name", typeof(string));
            table.Columns.Add("ordinal_position", typeof(short));
            table.Columns.Add("column_default", typeof(string));
            table.Columns.Add("is_nullable", typeof(bool));
            table.Columns.Add("data_type", typeof(string));
            table.Columns.Add("character_maximum_length", typeof(int));
            table.Columns.Add("numeric_precision", typeof(byte));
            table.Columns.Add("numeric_scale", typeof(int));

            RoutineList routines = Session.MainCatalog.UserRoutines;

            foreach (RoutineInfo r in routines)
            {
                if (String.IsNullOrEmpty(procedureName) || procedureName == r.name)
                {
                    // The command has no parameters set, so the routine runs with whatever
                    // defaults it has.
                    TurboDBCommand cmd = new TurboDBCommand(r.name, this, CommandType.StoredProcedure);

                    // Any exception from running a routine or reading its schema is caught and
                    // ignored. Such a routine just adds no rows, and the listing goes on with the
                    // next one.
                    try
                    {
                        TurboDBDataReader reader = cmd.ExecuteReader();
                        DataTable schema = reader.GetSchemaTable();

                        foreach (DataRow row in schema.Rows)
                        {
                            DataRowCollection rows = table.Rows;
                            // The same row layout as GetColumns, except that routine_name takes
                            // the place of table_name. The ordinal is again shifted from the
                            // reader's 0-based ColumnOrdinal to 1-based.
                            rows.Add(new object[] {
                            DBNull.Value,           // table_catalog
                            DBNull.Value,           // table_schema
                            r.name,                 // routine_name
                            row["ColumnName"],      // column_name
                            (int)row["ColumnOrdinal"] + 1,   // ordinal_position
                            DBNull.Value,           // column_default
                            row["AllowDBNull"],     // is_nullable
                            ((TurboDBType)row["ProviderType"]).ToString(),  // data_type
                            row["ColumnSize"],      // character_maximum_length
                            row["NumericPrecision"],// numeric_precision
                            row["NumericScale"],    // numeric_scale
                        });
                        }

                        reader.Close();
                    }
                    catch
                    {
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Lists built-in routines first and then the user routines of the main catalog.
        /// Restriction 2 filters by exact name, and restriction 3 filters by the type text, which
        /// must be "PROCEDURE" or "FUNCTION" exactly as written. A routine with the same name in
        /// both lists shows up twice. Creation and change times are not tracked and stay DBNull.
        /// </summary>
        private DataTable GetProcedures(string[] restrictionValues)
        {
            string procedureName = GetRestrictionValue(restrictionValues, 2);
            string routineType = GetRestrictionValue(restrictionValues, 3);


            DataTable table = new DataTable("Procedures");
            table.Columns.Add("specific_catalog", typeof(string));
            table.Columns.Add("specific_schema", typeof(string));
            table.Columns.Add("specific_name", typeof(string));
            table.Columns.Add("routine_catalog", typeof(string));
            table.Columns.Add("routine_schema", typeof(string));
            table.Columns.Add("routine_name", typeof(string));
            table.Columns.Add("routine_type", typeof(string));
            table.Columns.Add("routine_language", typeof(string));
            table.Columns.Add("created", typeof(DateTime));
            table.Columns.Add("lastAltered", typeof(DateTime));

            // built-in routines
            foreach (RoutineInfo r in StandardAggregate.Routines)
            {
                // The type text is computed before filtering because the type restriction is
                // compared against this exact string.
                string type = r.IsProcedure ? "PROCEDURE" : "FUNCTION";

                if (String.IsNullOrEmpty(procedureName) || procedureName == r.name)
                {
                    if (String.IsNullOrEmpty(routineType) || type == routineType)
                    {
                        DataRowCollection rows = table.Rows;
                        rows.Add(new object[]
                         {
                             DBNull.Value,         // specific_catalog
                             DBNull.Value,         // specific_schema
                             r.name,               // specific_name
                             DBNull.Value,         // routine_catalog
                             DBNull.Value,         // routine_schema
                             r.name,               // routine_name
                             type,                 // routine_type
                             "TurboSQL",           // routine_language
                             DBNull.Value,         // created
                             DBNull.Value          // lastAltered
                         });
                    }
                }
            }


            // user-defined routines
            foreach(RoutineInfo r in Session.MainCatalog.UserRoutines)
            {
                // The same filter and row layout as for built-in routines, applied to the
                // catalog's user routines.
                string type = r.IsProcedure ? "PROCEDURE" : "FUNCTION";

                if (String.IsNullOrEmpty(procedureName) || procedureName == r.name)
                {
                    if (String.IsNullOrEmpty(routineType) || type == routineType)
                    {
                        DataRowCollection rows = table.Rows;
                        rows.Add(new object[]
                         {
                             DBNull.Value,         // specific_catalog
                             DBNull.Value,         // specific_schema
                             r.name,               // specific_name
                             DBNull.Value,         // routine_catalog
                             DBNull.Value,         // routine_schema
                             r.name,               // routine_name
                             type,                 // routine_type
                             "TurboSQL",           // routine_language
                             DBNull.Value,         // created
                             DBNull.Value          // lastAltered
                         });
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Builds one row per declared parameter of each matching routine: built-in routines first,
        /// then user routines, with the same name and type restrictions as GetProcedures.
        /// AddSchemaParametersRow fills the columns in the order they are added here.
        /// </summary>
        private DataTable GetProcedureParameters(string[] restrictionValues)
        {
            string procedureName = GetRestrictionValue(restrictionValues, 2);
            string routineType = GetRestrictionValue(restrictionValues, 3);

            DataTable table = new DataTable("ProcedureParameters");
            table.Columns.Add("specific_catalog", typeof(string));
            table.Columns.Add("specific_schema", typeof(string));
            table.Columns.Add("specific_name", typeof(string));
            table.Columns.Add("routine_type", typeof(string));
            table.Columns.Add("ordinal_position", typeof(short));
            table.Columns.Add("parameter_mode", typeof(string));
            table.Columns.Add("is_result", typeof(string));
            table.Columns.Add("as_locator", typeof(string));
            table.Columns.Add("parameter_name", typeof(string));
            table.Columns.Add("data_type", typeof(string));
            table.Columns.Add("character_maximum_length", typeof(int));
            table.Columns.Add("character_octet_length", typeof(int));
            table.Columns.Add("collation_catalog", typeof(string));
            table.Columns.Add("collation_schema", typeof(string));
            table.Columns.Add("collation_name", typeof(string));
            table.Columns.Add("character_set_catalog", typeof(string));
            table.Columns.Add("character_set_schema", typeof(string));
            table.Columns.Add("character_set_name", typeof(string));
            table.Columns.Add("numeric_precision", typeof(byte));
            table.Columns.Add("numeric_precision_radix", typeof(short));
            table.Columns.Add("numeric_scale", typeof(int));
            table.Columns.Add("datetime_precision", typeof(short));
            table.Columns.Add("interval_type", typeof(string));
            table.Columns.Add("interval_precision", typeof(short));

            foreach (RoutineInfo fi in StandardAggregate.Routines)
            {
                string type = fi.IsProcedure ? "PROCEDURE" : "FUNCTION";

                if (String.IsNullOrEmpty(procedureName) || procedureName == fi.name)
                {
                    if (String.IsNullOrEmpty(routineType) || type == routineType)
                    {
                        // Positions restart at 1 for each routine and follow the order of
                        // parameterInfos. A routine without parameters adds no rows.
                        short position = 1;
                        foreach (ParameterInfo pi in fi.parameterInfos)
                        {
                            AddSchemaParametersRow(table, fi, pi, position);
                            position++;
                        }
                    }
                }
            }

            foreach (RoutineInfo fi in Session.MainCatalog.UserRoutines)
            {
                string type = fi.IsProcedure ? "PROCEDURE" : "FUNCTION";

                if (String.IsNullOrEmpty(procedureName) || procedureName == fi.name)
                {
                    if (String.IsNullOrEmpty(routineType) || type == routineType)
                    {
                        short position = 1;

                        foreach (ParameterInfo pi in fi.parameterInfos)
                        {
                            AddSchemaParametersRow(table, fi, pi, position);
                            position++;
                        }
                    }
                }
            }

            return table;
        }
        #endregion

        /// <summary>
        /// Returns the restriction at the 0-based position ItemNo, or null when the array is null
        /// or too short. For example, with three entries, ItemNo 2 returns the third, and ItemNo 3
        /// returns null because 3 &lt; 4. A null entry inside the array is returned as null too, so
        /// every caller treats it as "no filter".
        /// </summary>
        private string GetRestrictionValue(string[] restrictionValues, int ItemNo)
        {
            if ((restrictionValues == null) || (restrictionValues.Length < ItemNo + 1))
            {
                return null;
            }
            return restrictionValues[ItemNo];
        }

        /// <summary>
        /// Restriction 2 selects one table by exact, case-sensitive name; otherwise every table of
        /// the main catalog is returned. Every row has table_type "Table", and catalog and schema
        /// are DBNull.
        /// </summary>
        private DataTable GetTables(string[] restrictionValues)
        {
            string tableName = GetRestrictionValue(restrictionValues, 2);

            DataTable table = new DataTable("Tables");
            table.Columns.Add("table_catalog", typeof(string));
            table.Columns.Add("table_schema", typeof(string));
            table.Columns.Add("table_name", typeof(string));
            table.Columns.Add("table_type", typeof(string));

            string[] tableNames = GetTableNames();
            foreach (string name in tableNames)
            {
                if (string.IsNullOrEmpty(tableName) || name == tableName)
                {
                    DataRowCollection rows = table.Rows;
                    rows.Add(new object[] {
									DBNull.Value,
									DBNull.Value,
									name,
									"Table"});
                }
            }
            return table;
        }

        /// <summary>
        /// Closes the log file.
        /// </summary>
        public static void CloseLog()
        {
            // Log is used as a shared static service, so this closes the log for every connection,
            // not just one.
            Log.CloseLog();
        }

        /// <summary>
        /// Open raises this event when opening fails with an encryption error. A handler can set a
        /// password and ask for a retry, and with no handler the error reaches the caller. The
        /// field and the event are both per instance.
        /// </summary>
        public event TurboDBPasswordNeededEventHandler PasswordNeeded
        {
            add
            {
                passwordNeeded += value;
            }
            remove
            {
                passwordNeeded -= value;
            }
        }

        /// <summary>
        /// A handler is added both to this connection's field and to the shared Log.EventLogged
        /// event, so it receives whatever that log reports. Removal takes it out of both, in
        /// reverse order.
        /// </summary>
        public event TurboDBLogEvent EventLogged
        {
            add
            {
                eventLogged += value;
                Log.EventLogged += value;
            }
            remove
            {
                Log.EventLogged -= value;
                eventLogged -= value;
            }
        }

        /// <summary>
		/// Indicates if the database is to be opened for reading operations only.
		/// </summary>
		[Description("If set, the database is opened for reading operations only.")]
		[Category("Data")]
		public bool ReadOnly
		{
			get {return readOnly;}
			set {readOnly = value;}
		}

        /// <summary>
        /// Indicates if the database is to be opened exclusively.
        /// </summary>
		[Category("Data")]
        [Description("If set, the database is opened for exclusive access.")]
		public bool Exclusive
		{
			get {return exclusive;}
			set {exclusive = value;}
        }

        /// <summary>
        /// Specifies the amount of memory in MB this connection may use.
        /// </summary>
		[Description("Specifies the amount of memory in MB this connection may use.")]
        [Category("Data")]
        public int CacheSizeMB
        {
            // Read only when Open asks the pool for a session, so changing it on an open
            // connection takes effect at the next Open.
            get { return cacheSizeMB; }
            set { cacheSizeMB = value; }
        }

		/// <summary>
		/// Specifies what entries to log to the log file.
		/// </summary>
		[Description("Specifies the detail level of the log file for this connection.")]
        public Fenviria.Utilities.TurboDBLogLevel LogLevel
		{
			// The level lives in the static Log, so setting it on one connection changes it for
			// every connection in the process.
			get {return Log.MinLogLevel;}
			set {Log.MinLogLevel = value;}
		}


		/// <summary>
		/// Returns the edition of TurboDB Managed this component is licensed for.
		/// </summary>
		[Description("Specifies the edition of TurboDB Managed this component is licensed for.")]
		public string ProductEdition
		{
			// Reads the static license, so the answer is the same for every connection. Editions
			// other than Trial and Professional come back as "?".
			get
			{
				switch (license.Edition)
				{
					case Edition.Trial:
						return "Trial";
					case Edition.Professional:
						return "Professional";
					default:
						return "?";
				}
			}
		}

		/// <summary>
		/// The serial number of the current license.
		/// </summary>
		[Description("Indicates the serial number of the obtained license.")]
		public string LicenseSerialNumber
		{
			get {return license.SerialNumber;}
		}

		/// <summary>
		/// The name of the licenser for whom this license is issued.
		/// </summary>
		[Description("Indicates the name of the person TurboDB Managed is licensed to.")]
		public string LicenseOwnerName
		{
			get {return license.UserName;}
		}

		/// <summary>
		/// The name of the company for which this license is issued.
		/// </summary>
		[Description("Indicates the name of the company TurboDB Managed is licensed to.")]
		public string LicenseCompanyName
		{
			get {return license.CompanyName;}
		}

        /// <summary>
        /// Stores the password for the next Open or CreateDatabase. A connection string assigned
        /// afterwards resets it to its own Password value, or to empty.
        /// </summary>
        public void SetPassword(string password)
        {
            this.password = password;
        }

        /// <summary>
		/// Creates a new, empty database using the specified connection string and
		/// encryption type.
		/// </summary>
		public void CreateDatabase()
		{
			// Creating a file needs a closed connection, because the new session is stored in the
			// same session field that Open fills.
			AssertClosed();

			if (databaseName == null || databaseName == "")
			{
				throw new InvalidOperationException("No database specified");
			}

			// A private session is used here instead of one from the pool. The file is created
			// with the algorithm mapped from EncryptionType and with the current password, and the
			// session is then closed and the field cleared, so the connection stays closed and the
			// file must be opened with Open.
			session = new LocalSession();
            session.CreateDatabase(databaseName, EncryptionTypeToEncryptionAlgorithm(encryptionType), password);

			session.Close();
			session = null;
		}

        /// <summary>
		/// Creates a new, empty database using the specified connection string and
		/// database type.
		/// </summary>
		public void CreateDatabase(TurboDBDatabaseType databaseType)
		{
            // Only the single-file database type is accepted; any other value throws
            // ArgumentException before any check on the connection.
            if (databaseType != TurboDBDatabaseType.SingleFile)
            {
                throw new ArgumentException("TurboDB Managed only supports single-file databases", "databaseType");
            }
            else
            {
                CreateDatabase();
            }
		}

        /// <summary>
        /// Compresses the database.
        /// </summary>
        public void CompressDatabase()
        {
            // Compress, repair and check all work on the open pooled session, so each one asserts
            // the Open state first.
            AssertOpen();

            session.CompressDatabase();
        }

        /// <summary>
        /// Repairs the database.
        /// </summary>
        public void RepairDatabase(RepairOptions options)
        {
            AssertOpen();
            session.RepairDatabase(options);
        }

		/// <summary>
		/// Closes the database associated with this connection.
		/// </summary>
		public void CloseDatabase()
		{
			// Requires a closed connection. It asks the pool to close the session kept for this
			// database with the same ReadOnly and Exclusive values that Open would use, so
			// changing those flags after opening can point at a different pooled entry. Without a
			// database name it does nothing.
			AssertClosed();

			if (databaseName != null && databaseName != "")
			{
                ConnectionPool.TheConnectionPool.CloseSession(databaseName, readOnly, exclusive);
			}
		}

        /// <summary>
        /// Checks the database.
        /// </summary>
        public void CheckDatabase()
        {
            AssertOpen();
            session.MainCatalog.CheckDatabase();
        }

		/// <summary>
		/// Returns the server name or file path of the data source.
		/// </summary>
		[Description("Gets the server name or file name of the data source.")]
		[Category("Data")]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden)]
		public override string DataSource
		{
			// Read-only here. The value is changed through SetDataSource, the DataSource key or
			// ChangeDatabase.
			get {return(databaseName);}
		}

		[Description("Gets or sets the encryption algorithm used with this database.")]
		[Category("Data")]
		public EncryptionType EncryptionType
		{
			// Setting this only affects CreateDatabase. Open replaces it with the value found in
			// the opened file.
			get{return encryptionType;}
			set{encryptionType = value;}
		}

		/// <summary>
		/// Returns the version of the database server.
		/// </summary>
		[Description("Returns the version of the database server")]
		[Category("Data")]
		public override string ServerVersion
		{
			get
			{
                // Uses the same zero-padded form as DataSourceProductVersionNormalized in
                // GetDataSourceInformation, for example "04.02.015".
                return string.Format("{0:00}.{1:00}.{2:000}",
                VersionInfo.MajorVersion ,
                VersionInfo.MinorVersion ,
                VersionInfo.BuildVersion);
			}
		}

		/// <summary>
		/// Returns the current state of the connection.
		/// </summary>
		[Category("Data")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override ConnectionState State
		{
			get {return state;}
		}

		/// <summary>
		/// Sets the name or path of the database to be opened by this connection.
		/// </summary>
		/// <param name="dataSource">Identifies the database to open</param>
		public void SetDataSource(string dataSource)
		{
			// Only the name is stored. An open connection keeps its session until it is closed,
			// and ChangeDatabase is the call that switches an open connection to another file.
			databaseName = dataSource;
		}

		/// <summary>
		/// Sets the timeout for waiting for database operations
		/// </summary>
		/// <param name="value">The timeout in seconds</param>
		public void SetConnectionTimeout(int value)
		{
			// The value goes to the pool on the next Open and appears in the connection string
			// when it is not 20. The ConnectionTimeout property does not read it.
			timeOut = value;
        }

        public string[] GetTableNames()
        {
            // The catalog comes from the session, so this throws InvalidOperationException on a
            // closed connection. The list is copied into a new array, so callers can change the
            // result without touching the catalog.
            AssertOpen();
            List<string> names = session.MainCatalog.GetTableNames();
            string[] strArray = new string[names.Count];

            for (int i = 0; i < strArray.Length; i++)
            {
                strArray[i] = names[i];
            }

            return strArray;
        }

		/// <summary>
		/// Closes and opens the connection with the specified database.
		/// </summary>
		public override void ChangeDatabase(string databaseName)
		{
			// The old state is saved before Close so that only a connection that was open is
			// reopened. A closed connection just gets the new name. The reopen uses the current
			// password and flags and can raise PasswordNeeded again.
			bool wasOpen = State == ConnectionState.Open;
			Close();
			this.databaseName = databaseName;
			if (wasOpen) Open();
		}

        /// <summary>
        /// Gets or sets the connection string used by this connection.
        /// </summary>
        [DefaultValue("")]
        [SettingsBindable(true)]
        [RefreshProperties(RefreshProperties.All)]
        [Editor("Fenviria.TurboDBManaged.Design.TurboDBDataSourceEditor, Fenviria.TurboDB.Managed20.Designer", "System.Drawing.Design.UITypeEditor, System.Drawing")]
        [Description("key/value pairs to describe the connection properties")]
        [Category("Data")]
        public override string ConnectionString
        {
            // Builds the text from the current fields. DataSource is always written and quoted.
            // Exclusive and ReadOnly appear only when true, TimeOut only when it is not 20, and
            // Password only when Persist Security Info was set. For example, an exclusive
            // connection to db with timeout 30 gives DataSource="db";Exclusive=True;TimeOut=30.
            // The temporary directory and cache size are never written.
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(
                    string.Format("{0}=\"{1}\"", connStrDataSourceName, databaseName));
                if (exclusive)
                {
                    sb.Append(
                        string.Format(";{0}={1}", connStrExclusiveName, exclusive.ToString()));
                }
                if (readOnly)
                {
                    sb.Append(
                        string.Format(";{0}={1}", connStrReadOnlyName, readOnly.ToString()));
                }
                if (timeOut != 20)
                {
                    sb.Append(
                        string.Format(";{0}={1}", connStrTimeOutName, timeOut.ToString()));
                }

                // The text is saved before the password is appended, so the trace entry never
                // contains the password even when the returned string does.
                string loggedConnectionString = sb.ToString();
                if (persistSecurityInfo)
                {
                    sb.Append(
                        string.Format(";{0}=\"{1}\"", connStrPassword, password));
                }

                Log.LogTrace("Getting connection string: {0}", loggedConnectionString);
                return sb.ToString();
            }
            set
            {
                // Each assignment starts from these values, so keys left out of the new text fall
                // back to them. Exclusive becomes false here, although a new connection starts
                // with true. The temporary directory and Persist Security Info are not reset and
                // keep earlier values unless the text sets them.
                databaseName = "";
                exclusive = false;
                readOnly = false;
                timeOut = 20;
                password = "";

                int idx = 0;
                string param;
                // SplitSeparatedList is called with ';' as separator and '"' as quote character
                // and advances idx by reference; the loop ends when it returns false.
                while (value.SplitSeparatedList(';', '"', ref idx, out param))
                {
                    // The first '=' splits key from value, so a value may itself contain '='. A
                    // piece without '=' throws ArgumentException naming that piece.
                    int splitIdx = param.IndexOf('=');
                    if (splitIdx < 0)
                    {
                        throw new System.ArgumentException(string.Format("Invalid parameter '{0}' in connection string: = expected.", param));
                    }
                    string name = param.Substring(0, splitIdx);
                    string val = param.Substring(splitIdx + 1);

                    // A value that starts with a quote loses its first and last characters. For
                    // example, "db" becomes db. This relies on the value also ending with a quote.
                    if (val.Length > 0 && val[0] == '"')
                    {
                        val = val.Substring(1, val.Length - 2);
                    }
                    if (String.Compare(name, connStrDataSourceName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        databaseName = val;
                    }
                    else if (String.Compare(name, connStrExclusiveName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // Convert.ToBoolean accepts "True" or "False" in any case and throws
                        // FormatException on anything else; Convert.ToInt32 for TimeOut throws the
                        // same way on text that is not a number.
                        exclusive = Convert.ToBoolean(val);
                    }
                    else if (String.Compare(name, connStrReadOnlyName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        readOnly = Convert.ToBoolean(val);
                    }
                    else if (String.Compare(name, connStrTempDirName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        temporaryDirectory = val;
                    }
                    else if (String.Compare(name, connStrPassword, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        password = val;
                    }
                    else if (String.Compare(name, connStrTimeOutName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        timeOut = Convert.ToInt32(val);
                    }
                    else if (String.Compare(name, connStrSavePassword, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        persistSecurityInfo = Convert.ToBoolean(val);
                    }
                    else
                    {
                        // An unknown key stops parsing with ArgumentException. The fields set by
                        // earlier pieces keep their new values.
                        throw new System.ArgumentException("Unknown parameter name", name);
                    }
                }
            }
        }

        /// <summary>
		/// Opens the database associated with this connection.
		/// </summary>
		public override void Open()
        {
            // set up the log directory, if not already done
            if (Log.LogFileDirectory == null)
            {
                // The log directory is set only once per process, from the first connection that
                // opens: either its temporary directory or the directory of its database file.
                if (String.IsNullOrEmpty(temporaryDirectory))
                {
                    Log.LogFileDirectory = Path.GetDirectoryName(databaseName);
                }
                else
                {
                    Log.LogFileDirectory = temporaryDirectory;
                }
            }
            Log.LogTrace("Opening connection {0}", databaseName);


            // check the license
            if (license == null)
			{
                // RetrieveLicense returns at once when an earlier read was already made, so this
                // reads license data only if no read happened before.
                RetrieveLicense(Assembly.GetCallingAssembly());
			}
			// The license is checked before the state test, so a missing or expired license throws
			// even for a connection that is already open.
			CheckLicense();


            // actually open the connection
			if (State != ConnectionState.Closed)
			{
				throw new InvalidOperationException("Connection is already open");
			}

			if (databaseName == null || databaseName == "")
			{
				throw new InvalidOperationException("No database specified");
			}

            // Loops until OnStateChange has set the state to Open. Each encryption failure either
            // rethrows or stores the password from the handler and tries again, so a handler that
            // keeps asking to retry with wrong passwords keeps the loop going.
            TurboDBPasswordNeededEventArgs pargs;
            do
            {
                try
                {
                    // The session comes from the process-wide pool. It is requested with this
                    // connection's ReadOnly and Exclusive settings.
                    session = (LocalSession)ConnectionPool.TheConnectionPool.Connect(
                        databaseName, password, readOnly, exclusive,
                        cacheSizeMB, timeOut);
                    // The temporary directory and the encryption type are taken over only after
                    // the pool has returned a session. The state changes to Open last, so
                    // StateChange handlers see a ready session.
                    session.TemporaryDirectory = temporaryDirectory;
                    encryptionType = EncryptionAlgorithmToEncryptionType(session.MainCatalog.EncryptionAlgorithm);

                    OnStateChange(ConnectionState.Open);

                    Log.LogTrace("Opened connection", 0);
                }
                catch (TurboDBEncryptionException tex)
                {
                    // The event args carry the object name reported by the encryption error, so a
                    // handler can tell which object needs the password.
                    pargs = new TurboDBPasswordNeededEventArgs(tex.ObjectName);
                    if (passwordNeeded == null)
                    {
                        // With no handler attached, the original exception is rethrown with its
                        // stack intact.
                        throw;
                    }

                    OnPasswordNeeded(pargs);

                    if (!pargs.Retry)
                    {
                        throw;
                    }

                    // The handler's password replaces the stored one, so it is also used for later
                    // opens and for CreateDatabase.
                    password = pargs.Password;
                }
			} while (state != ConnectionState.Open);
		}

		/// <summary>
		/// This event is raised when the database connection changes state.
		/// </summary>
        public override event System.Data.StateChangeEventHandler StateChange;

		/// <summary>
		/// Closes the database connection.
		/// </summary>
		public override void Close()
		{
            // The session goes back to the pool, not directly closed. OnStateChange then runs even
            // when the connection was already closed, but it raises StateChange only if the state
            // really changes.
            if (session != null)
            {
                Log.LogTrace("Closing connection {0}", databaseName);
                ConnectionPool.TheConnectionPool.Disconnect(session);
                session = null;

            }
            OnStateChange(ConnectionState.Closed);
        }

		/// <summary>
		/// Retrieves the database name.
		/// </summary>
		public override string Database
		{
			get
			{
				return(databaseName);
			}
		}

		/// <summary>
		/// Returns the number of seconds to wait for database server connections to complete before
		/// returning an error.
		/// </summary>
		public override int ConnectionTimeout
		{
			// Always reports 30, whatever timeout was set. The value actually passed to the pool
			// is the timeOut field.
			get {return 30;}
		}

		/// <summary>
		/// Clones the connection.
		/// </summary>
		public object Clone()
		{
			// Only the data source is carried over. Flags, password, cache size and encryption
			// type start at the constructor defaults. The constructor's license read does nothing
			// after the first read in the process.
			return(new TurboDBConnection(DataSource));
		}
		#region Internal methods
		/// <summary>
		/// Maps a column type to the DbType used in DataTypes rows and elsewhere. The narrow string
		/// types and Enum become AnsiString, and Link, Relation and the wide types become String.
		/// Any type not listed, including Unknown, becomes Binary. The mapping does not round-trip:
		/// for example, Memo becomes AnsiString, and MapDbTypeToTurboDBType turns that into String.
		/// </summary>
		internal static DbType MapTurboDBTypeToDbType(TurboDBType turboDBType)
		{

			switch (turboDBType)
			{
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.Enum:
                    return DbType.AnsiString;

				case TurboDBType.Link:
				case TurboDBType.Relation:
				case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    return DbType.String;

				case TurboDBType.AutoInc:
				case TurboDBType.Integer:
					return DbType.Int32;

				case TurboDBType.Blob:
					return DbType.Binary;

				case TurboDBType.Boolean:
					return DbType.Boolean;

				case TurboDBType.Byte:
					return DbType.Byte;

				case TurboDBType.Date:
					return DbType.Date;

				case TurboDBType.DateTime:
					return DbType.DateTime;

				case TurboDBType.Float:
					return DbType.Double;

				case TurboDBType.Guid:
					return DbType.Guid;

				case TurboDBType.LargeInt:
					return DbType.Int64;

				case TurboDBType.SmallInt:
					return DbType.Int16;

				case TurboDBType.Time:
					return DbType.Time;

				default:
                    return DbType.Binary;
            }
		}

        /// <summary>
        /// The reverse mapping picks one column type for each DbType: all fractional and currency
        /// types become Float, and unsigned types move up one signed size, so UInt16 becomes
        /// Integer and UInt32 becomes LargeInt. Xml and every DbType not listed, such as UInt64 or
        /// Object, throw TurboDBException.
        /// </summary>
        internal static TurboDBType MapDbTypeToTurboDBType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                    return TurboDBType.String;

                case DbType.Binary:
                    return TurboDBType.Blob;

                case DbType.Boolean:
                    return TurboDBType.Boolean;

                case DbType.Byte:
                    return TurboDBType.Byte;

                case DbType.Currency:
                    return TurboDBType.Float;

                case DbType.Date:
                    return TurboDBType.Date;

                case DbType.DateTime:
                    return TurboDBType.DateTime;

                case DbType.Decimal:
                case DbType.Double:
                case DbType.Single:
                case DbType.VarNumeric:
                    return TurboDBType.Float;

                case DbType.Guid:
                    return TurboDBType.Guid;

                case DbType.Int16:
                case DbType.SByte:
                    return TurboDBType.SmallInt;

                case DbType.Int32:
                case DbType.UInt16:
                    return TurboDBType.Integer;

                case DbType.Int64:
                case DbType.UInt32:
                    return TurboDBType.LargeInt;

                case DbType.String:
                case DbType.StringFixedLength:
                    return TurboDBType.WideString;

                case DbType.Time:
                    return TurboDBType.Time;

                case DbType.Xml:
                default:
                    throw new TurboDBException("Cannot map this DbType to TurboDBType");
            }
        }

        /// <summary>
        /// Gives the CLR type that values of a column type are presented as. All text-like types,
        /// including Link and Relation, become string, and Date, Time and DateTime all become
        /// DateTime. Anything not listed falls back to byte[], like the Blob case.
        /// </summary>
        internal static Type MapTurboDBTypeToType(TurboDBType turboDBType)
        {
            switch (turboDBType)
            {
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.Enum:
                case TurboDBType.Link:
                case TurboDBType.Relation:
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    return typeof(string);

                case TurboDBType.AutoInc:
                case TurboDBType.Integer:
                    return typeof(Int32);

                case TurboDBType.Blob:
                    return typeof(byte[]);

                case TurboDBType.Boolean:
                    return typeof(bool);

                case TurboDBType.Byte:
                    return typeof(byte);

                case TurboDBType.Date:
                case TurboDBType.Time:
                case TurboDBType.DateTime:
                    return typeof(DateTime);

                case TurboDBType.Float:
                    return typeof(double);

                case TurboDBType.Guid:
                    return typeof(Guid);

                case TurboDBType.LargeInt:
                    return typeof(Int64);

                case TurboDBType.SmallInt:
                    return typeof(Int16);

                default:
                    return typeof(byte[]);
            }
        }

        /// <summary>
        /// Infers a column type from a value's CLR type, for example a parameter value. DBNull
        /// gives Unknown. Integer types are widened as in the DbType mapping, so ushort becomes
        /// Integer. DateTime always becomes DateTime, not Date or Time. Types not listed, such as
        /// decimal or char, throw TurboDBException naming the type.
        /// </summary>
        internal static TurboDBType MapTypeToTurboDBType(Type type)
        {
            if (type == typeof(System.DBNull))
            {
                return TurboDBType.Unknown;
            }
            else if (type == typeof (string))
            {
                // string is a reference type
                return TurboDBType.String;
            }
            else if (type == typeof (bool))
            {
                // the types below are value types. They cannot be null
                return TurboDBType.Boolean;
            }
            else if (type == typeof (byte))
            {
                return TurboDBType.Byte;
            }
            else if (type == typeof(sbyte) || type == typeof(Int16))
            {
                return TurboDBType.SmallInt;
            }
            else if (type == typeof(UInt16) || type == typeof(Int32))
            {
                return TurboDBType.Integer;
            }
            else if (type == typeof(UInt32) || type == typeof(Int64))
            {
                return TurboDBType.LargeInt;
            }
            else if (type == typeof(byte[]))
            {
                return TurboDBType.Blob;
            }
            else if (type == typeof(DateTime))
            {
                return TurboDBType.DateTime;
            }
            else if (type == typeof(float) || type == typeof(double))
            {
                return TurboDBType.Float;
            }
            else if (type == typeof(System.Guid))
            {
                return TurboDBType.Guid;
            }
            else
            {
                throw new TurboDBException(
                    string.Format("Cannot map type {0} to a TurboDB data type", type.Name));
            }
        }
        #endregion

        #region Internal properties

        /// <summary>
        /// The pooled session, or null when closed. Schema methods and other classes in this
        /// library reach the engine through it, so they must not cache it across Close.
        /// </summary>
        internal LocalSession Session
        {
            get { return session; }
        }


        /// <summary>
        /// Gets or sets the current transaction.
        /// </summary>
        internal TurboDBTransaction CurrentTransaction
        {
            // Set by BeginDbTransaction. It is not cleared by anything shown here.
            get { return currentTransaction; }
            set { currentTransaction = value; }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Sets the state of the connection and raises an event
        /// </summary>
        internal void OnStateChange(ConnectionState newState)
        {
            // The old state is captured first so the event args can report both values. The field
            // is updated even when nothing changed, and the event fires only when the two differ
            // and a handler is attached.
            ConnectionState oldState = state;

            state = newState;

            if ((StateChange != null) && (oldState != newState))
            {
                StateChangeEventArgs se = new StateChangeEventArgs(oldState, newState);

                StateChange(this, se);
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Starts a transaction
        /// </summary>
        /// <param name="il">The isolation level of a transaction (which is ignored).</param>
        /// <returns>An instance of a TurboDBTransaction</returns>
        protected override DbTransaction BeginDbTransaction(IsolationLevel il)
        {
            // The transaction is started on the session before the wrapper object is created, so a
            // failure in BeginTransaction leaves CurrentTransaction unchanged. The isolation level
            // argument is not used.
            AssertOpen();

            session.BeginTransaction();

            currentTransaction = new TurboDBTransaction(this);

            return currentTransaction;
        }

        protected override DbProviderFactory DbProviderFactory
        {
            // Returns the provider's single factory instance, so DbConnection-based code can
            // create matching commands and parameters.
            get { return TurboDBFactory.Instance; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a new command object for this connection.
        /// </summary>
        public TurboDBCommand CreateCommand()
        {
            // Both factory methods return a new TurboDBCommand bound to this connection; the
            // public one returns the provider type directly, and the protected one serves the
            // DbConnection base.
            Log.LogTrace("Entering TurboDBConnection.CreateCommand()", 0);
            return new TurboDBCommand(this);
        }

        protected override DbCommand CreateDbCommand()
        {
            Log.LogTrace("Entering TurboDBConnection.CreateDbCommand()", 0);
            return new TurboDBCommand(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Only disposal from Dispose closes the connection and returns its session to the
            // pool. Finalizer-driven disposal skips Close and goes straight to the base class.
            if (disposing)
            {
                Close();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Used only when a database is created. AES and Rijndael both become the Rijndael
        /// algorithm, and Simple becomes Protection. Any other value, such as Unknown, throws
        /// TurboDBException with the value's name in the message.
        /// </summary>
        private EncryptionAlgorithm EncryptionTypeToEncryptionAlgorithm(EncryptionType encryptionType)
        {
            switch (encryptionType)
            {

                case EncryptionType.AES:
                    return EncryptionAlgorithm.Rijndael;

                case EncryptionType.Default:
                    return EncryptionAlgorithm.Default;

                case EncryptionType.Fast:
                    return EncryptionAlgorithm.Fast;

                case EncryptionType.None:
                    return EncryptionAlgorithm.None;

                case EncryptionType.Rijndael:
                    return EncryptionAlgorithm.Rijndael;

                case EncryptionType.Simple:
                    return EncryptionAlgorithm.Protection;

                default:
                    throw new TurboDBException(
                        "'{0}' is not a valid encryption type.",
                        null,
                        encryptionType.ToString());
            }
        }

        /// <summary>
        /// Used after Open to report how the file is encrypted. Rijndael is reported as AES, so a
        /// file created with EncryptionType.Rijndael reads back as AES. Blowfish, Classic and
        /// anything not listed become Unknown, and CreateDatabase cannot use that value.
        /// </summary>
        private EncryptionType EncryptionAlgorithmToEncryptionType(EncryptionAlgorithm encryptionAlgorithm)
        {
            switch (encryptionAlgorithm)
            {
                case EncryptionAlgorithm.Blowfish:
                    return EncryptionType.Unknown;

                case EncryptionAlgorithm.Classic:
                    return EncryptionType.Unknown;

                case EncryptionAlgorithm.Default:
                    return EncryptionType.Default;

                case EncryptionAlgorithm.Fast:
                    return EncryptionType.Fast;

                case EncryptionAlgorithm.None:
                    return EncryptionType.None;

                case EncryptionAlgorithm.Protection:
                    return EncryptionType.Simple;

                case EncryptionAlgorithm.Rijndael:
                    return EncryptionType.AES;

                default:
                    return EncryptionType.Unknown;
            }
        }


        /// <summary>
        /// Raises a PasswordNeeded event.
        /// </summary>
        private void RaisePasswordNeeded(string tableName, out string password, out bool retry)
        {
            // Args are built even without a handler, so the out values are then whatever a fresh
            // TurboDBPasswordNeededEventArgs holds.
            TurboDBPasswordNeededEventArgs pargs = new TurboDBPasswordNeededEventArgs(tableName);
            if (passwordNeeded != null)
            {
                passwordNeeded(this, pargs);
            }

            password = pargs.Password;
            retry = pargs.Retry;
        }
        #endregion

        #region Licencing methods
        /// <summary>
        /// Reads the license information from the resources of the calling assembly.
        /// </summary>
        private void RetrieveLicense(Assembly callingAssembly)
        {
            // The guard and both license fields are static, so only the first call in the process
            // reads anything. The calling assembly passed on that first call decides which
            // resources are searched. Setting licenseChecked to false forces CheckLicense to
            // evaluate the newly read data.
            if (!licenseRetrieved)
            {
                license = FenviriaLicense.ReadFromResource(
                    callingAssembly, "TurboDB Managed",
                    0xeb65b152L);

                licenseRetrieved = true;
                licenseChecked = false;
            }
        }

        /// <summary>
        /// Scans the license to evaluate if it is a trial license and if it expired.
        /// </summary>
        private void CheckLicense()
        {
            // Once the checks have passed, later Opens in the process skip them. A failed check
            // leaves the flag false, so the next Open checks again.
            if (licenseChecked)
            {
                return;
            }

            if (license == null)
            {
                throw new Exception("NO LICENSE\r\n\r\nThis application was compiled without license information for TurboDB Managed. You must add the resource file 'TurboDBManagedLicense.resx' to the assembly that references the TurboDB Managed Provider assembly and compile your application again. For more information, please look up the topic on licensing in the online help for TurboDB Managed.");
            }

            // The license is evaluated before its product code and edition are read, because those
            // properties are checked right after.
            license.Evaluate("TurboDB Managed");

            // The product code must match exactly; any other code throws, even for a valid license
            // of another product.
            if (license.ProductCode != "TM3")
            {
                throw new Exception("The fenviria license information found is not for TurboDB Managed.");
            }

            if (license.Edition == Edition.Trial)
            {
                // A trial expires once today is later than install date plus 30 days. If it was
                // installed on day 1, day 31 still passes and day 32 throws.
                if (DateTime.Today > license.InstallDate.AddDays(30))
                {
                    throw new Exception(string.Format("TRIAL EDITION\r\n\r\nThis application uses the trial edition of {0}. The evaluation period has now expired.", "TurboDB Managed"));
                }
            }

            licenseChecked = true;
        }
        #endregion

        #region Assertions
        private void AssertClosed()
        {
            // The message is built from the ConnectionString getter, which writes a trace entry
            // and contains the password when Persist Security Info is set.
            if (State != ConnectionState.Closed)
            {
                throw new InvalidOperationException(
                    string.Format(
                    "Connection '{0}' must be closed to execute this operation.",
                ConnectionString));
            }
        }

        private void AssertOpen()
        {
            // Any state other than Open fails, so the session field is set whenever an operation
            // gets past this check.
            if (State != ConnectionState.Open)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Connection '{0}' must be open to execute this operation.",
                        ConnectionString));
            }
        }
        #endregion

        #region Events and Delegates
        private void OnPasswordNeeded(TurboDBPasswordNeededEventArgs e)
        {
            // Raises PasswordNeeded only when a handler is attached. Open checks for a handler
            // first and rethrows the encryption error when there is none.
            if (passwordNeeded != null) passwordNeeded(this, e);
        }
        #endregion
    }
}
