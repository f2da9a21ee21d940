/*
 * Holds a parsed CREATE TABLE: its column definitions, key definitions with column names, check
 * constraints, foreign keys and encryption settings. Execution turns each key's column names into
 * positions in the column list, creates the base table through the session, and refreshes the
 * table system tables unless the name starts with "sys_". No locks are requested for the new
 * table.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// A key as parsed: columns are kept by name and are resolved to positions only when a table is
	/// created or altered.
	/// </summary>
	internal class KeyDefinition
	{
		public string name;
		public bool isPrimary;
		public List<string> columnNames = new List<string>(10);

 
		
		public KeyDefinition()
		{
			// NOP
		}
	}


	internal class CreateTableStatement
		: DdlStatement
	{

		internal CreateTableStatement(LocalSession session, string tableName) : 
			base(session)
		{
			this.tableName = tableName;

			columnDefinitions = new ColumnDefinitionList();
			keyDefinitions = new List<KeyDefinition>(10);
			constraints = new List<CheckConstraint>(10);
			foreignKeys = new List<ForeignKey>(10);
		}


		internal string TableName {
			get { return tableName; }
		}


		internal EncryptionAlgorithm EncryptionAlgorithm {
			get { return encryptionAlgorithm;}
			set { encryptionAlgorithm = value; }
		}


		internal string Password {
			get { return password; }
			set { password = value; }
		}


		internal ColumnDefinitionList ColumnDefinitions {
			get { return columnDefinitions; }
		}


		internal List<KeyDefinition> KeyDefinitions {
			get { return keyDefinitions; }
		}


		internal List<CheckConstraint> Constraints {
			get { return constraints; }
		}


		internal List<ForeignKey> ForeignKeys {
			get { return foreignKeys; }
		}


		internal override string SqlText {
			get {
				System.Text.StringBuilder builder = new System.Text.StringBuilder("CREATE TABLE ");
				builder.Append(TableName);
				builder.Append(" (");
				// Each column is written as "name domain" plus " AS expression" for a calculated
				// column, followed by ", "; for columns A and B the text ends "(A <domain>, B
				// <domain>)" once the last separator is removed.
				foreach (ColumnDefinition cd in columnDefinitions) {
					builder.Append(cd.Name);
					builder.Append(" ");
					builder.Append(cd.Domain.SqlText);
					if (cd.IsCalculated) {
						builder.Append(" AS ");
						builder.Append(cd.Expression.SqlText);
					}
					builder.Append(", ");
				}
				builder.Remove(builder.Length - 2, 2);
				builder.Append(")");
				return builder.ToString();
			}
		}

        
		internal override void Setup(VariableSet variables)
		{
			base.Setup(variables);
		}
	    

		/// <summary>
		/// Overridden empty: no lock is requested for the table being created, and the base check
		/// that the session is open is also skipped.
		/// </summary>
		internal override void AddLockRequests(ILockClient lockClient)
		{
		}


		internal override int DoExecute()
		{
			keys = new KeyDefinitionList(10);
			foreach (KeyDefinition def in keyDefinitions) {
				Key key = new Key(def.isPrimary);
				key.Name = def.name;
				foreach (string columnName in def.columnNames) {
					// Find column in table and add it to key
					int columnIndex = columnDefinitions.FindColumnIndex(columnName);
					if (columnIndex < 0)
						throw new TurboDBException("Key column '{0}' not found in table '{1}'.", null, columnName, tableName);
					key.AddColumn(columnIndex);
				}
				keys.Add(key);
			}
		 
			session.CreateBaseTable(tableName, 0, encryptionAlgorithm, password, columnDefinitions, keys, constraints, foreignKeys);

            // Update the system tables for table information
            if (!tableName.StartsWith("sys_"))
                session.MainCatalog.UpdateTableSystemTables();
			
			// -1 is not counted as affected rows by Command.Execute.
			return -1;
		}


		#region Fields
		
		string tableName;
		EncryptionAlgorithm encryptionAlgorithm;
		string password;
		ColumnDefinitionList columnDefinitions;
		List<KeyDefinition> keyDefinitions;
		KeyDefinitionList keys = new KeyDefinitionList(10);
		List<CheckConstraint> constraints;
		List<ForeignKey> foreignKeys;

		#endregion
	}
}
