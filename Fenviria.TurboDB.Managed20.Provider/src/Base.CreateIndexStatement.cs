/*
 * Creates an index on a base table. For a fulltext index with the extra flag set, it first creates
 * a dictionary table that uses the indexed table's encryption, and then builds the index itself
 * with extra cleared. For any other index, extra is passed straight to CreateIndex. Afterwards the
 * index system tables are refreshed unless the table name starts with "sys_".
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	class CreateIndexStatement : DdlStatement
	{
        
		
		internal CreateIndexStatement(LocalSession database, string tableName, string indexName, bool extra) : 
			base(database)
		{
			this.tableName = tableName;
			this.indexName = indexName;
			this.extra = extra;
		}


		internal override string SqlText {
			get { return string.Format("CREATE INDEX [{0}] ON [{1}] ({2})", indexName, tableName, indexDefinition.SqlText); }
		}


		internal void SetIndexDefinition(IndexDefinition indexDefinition)
		{
			this.indexDefinition = indexDefinition;
		}


		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
		}
	    

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			// If the table is missing, no lock is requested, and DoExecute then throws because the
			// lookup gives no BaseTable.
			Table table = session.GetTable(tableName);
			if (table != null)
				lockClient.AddLockRequest(table.Locker, LockType.Writing);
		}


		internal override int DoExecute()
		{
			BaseTable table = session.GetTable(tableName) as BaseTable;
			if (table == null) 
				throw new TurboDBException(string.Format("Table '{0}' is not a base table", tableName));
            
			// The extra flag means two things: for a fulltext index it asks for the dictionary
			// table to be created, and for other indexes it is forwarded to CreateIndex.
			if (indexDefinition is FulltextIndexDefinition) {
                if (extra) {
                    // Create table.
                    ColumnDefinitionList dictColumnDefs = new ColumnDefinitionList();
                    dictColumnDefs.Add(new StringColumnDefinition("Keyword", TurboDBType.String, ColumnOptions.None, 20));
                    dictColumnDefs.Add(new SimpleColumnDefinition("Relevance", TurboDBType.Byte, ColumnOptions.None));
                    dictColumnDefs.Add(new AutoIncColumnDefinition("RecordId", ColumnOptions.None, "Keyword"));

                    KeyDefinitionList dictKeyDefs = new KeyDefinitionList(1);
                    dictKeyDefs.Add(new Key(true, "PrimaryKey", 2));
                    // The dictionary table takes the indexed table's algorithm and password, or
                    // none when that table is unencrypted.
                    EncryptionAlgorithm algorithm = (table.Encryption == null) ? EncryptionAlgorithm.None : table.Encryption.Algorithm;
                    string password = (table.Encryption == null) ? null : table.Encryption.Password;
                    session.CreateBaseTable(((FulltextIndexDefinition)indexDefinition).DictionaryTableName, 0, algorithm,
                                        password, dictColumnDefs, dictKeyDefs, null, null);
                }
                // The dictionary table was already handled above, so the fulltext index is created
                // with extra set to false.
                table.CreateIndex(indexName, indexDefinition, false);
            }
            else
                table.CreateIndex(indexName, indexDefinition, extra);
            // Update the system tables for index information
            if (!table.Name.StartsWith("sys_"))
                session.MainCatalog.UpdateIndexSystemTables();
			// A negative result is not added to the command's total, so this statement reports no
			// row count.
			return -1;
		}


		#region Fields

		string			tableName;
		string			indexName;
		IndexDefinition	indexDefinition;
        bool            extra;

		#endregion
	}
}
