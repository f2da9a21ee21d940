/*
 * Builds and runs an ALTER TABLE statement. The builder methods queue column changes, new keys,
 * checks and foreign keys, and constraint names to drop. Setup checks that the table exists, and
 * AddLockRequests takes a write lock on it. DoExecute copies the table's structure into a new
 * definition and applies, in order, the constraint drops, the queued column changes and the
 * additions, then validates. It then settles encryption and has the catalog replace the original
 * table. The list dataFromColumns tracks, for each new column position, which old column supplies
 * its data (-1 for none).
 */
using System;
using System.Collections.Generic;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	class AlterTableStatement : DdlStatement
	{

		internal AlterTableStatement(LocalSession database, string tableName) : 
			base(database)
		{
			this.tableName = tableName;
		}


		internal EncryptionAlgorithm EncryptionAlgorithm {
			get { return encryptionAlgorithm; }
			set { encryptionAlgorithm = value; }
		}
		

		internal string Password {
			get { return password; }
			set { password = value; }
		}

        
		internal override string SqlText {
			get { 
				string result = "ALTER TABLE " + tableName;
				return result;
			}
		}


		/// <summary>
		/// Column changes are applied in call order during DoExecute, each on the definition left
		/// by the previous one, so a later Drop or Rename can name a column added earlier.
		/// </summary>
		internal void AddColumn(ColumnDefinition columnDefinition)
		{
			columnChanges.Add(new ColumnModification(ColumnModificationType.Add, null, columnDefinition));
		}


		internal void DropColumn(string columnName)
		{
			columnChanges.Add(new ColumnModification(ColumnModificationType.Drop, columnName, null));
		}


		internal void ModifyColumn(ColumnDefinition columnDefinition)
		{
			columnChanges.Add(new ColumnModification(ColumnModificationType.Modify, null, columnDefinition));
		}        
 

		/// <summary>
		/// Only the Name of this placeholder definition is read later, by ApplyRenamedColumn; the
		/// column keeps its position and its data mapping.
		/// </summary>
		internal void RenameColumn(string previousName, string newName)
		{			
			// currently a string domain can be used for creating a renamed column, it only matters, that a column def is passed.
			columnChanges.Add(new ColumnModification(ColumnModificationType.Rename, previousName, ColumnDefinition.CreateColumnDefinition(newName, Domain.Domains.GetStringDomain(TurboDBType.String, 40, true))));
		}


		internal void AddKey(KeyDefinition keyDefinition)
		{
			this.newKeyDefinitions.Add(keyDefinition);
		}


		internal void AddCheck(CheckConstraint check)
		{
			this.newChecks.Add(check);
		}


		internal void AddForeignKey(ForeignKey foreignKey)
		{
			this.newForeignKeys.Add(foreignKey);
		}


		/// <summary>
		/// At execution the name is looked up among keys first, then checks, then foreign keys, and
		/// the first kind that holds it is dropped; a name found in none of them throws.
		/// </summary>
		internal void DropConstraint(string name)
		{
			constraintsToDrop.Add(name);
		}

        
		/// <summary>
		/// Looking the table up here makes a missing table fail during setup, before
		/// AddLockRequests tries to read its Locker.
		/// </summary>
		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
			if (session.MainCatalog.GetTable(tableName, true) == null)
				throw new TurboDBException("Table '{0}' not found in catalog.", null, tableName);
		} 
	    

		/// <summary>
		/// The write lock covers the whole rebuild, including the copying of rows in
		/// ReplaceBaseTable.
		/// </summary>
		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			lockClient.AddLockRequest(session.GetTable(tableName).Locker, LockType.Writing);
		}


		internal override int DoExecute()
		{
			BaseTable originalTable = session.GetTable(tableName) as BaseTable;
			if (originalTable == null)
				throw new TurboDBException("Table '{0}' could not be found or is not a base table.", null, tableName);

			// Every change goes into this separate BaseTable; the catalog only sees it when
			// ReplaceBaseTable is called at the end.
			BaseTable newDefinition = new BaseTable(tableName, session.MainCatalog, false);
			newDefinition.CopyStructure(originalTable);

			// Setup a list of table column indices for the data to be copied from
			List<int> dataFromColumns = new List<int>(newDefinition.ColumnCount);
			// Starts as the identity mapping: with three columns the list is [0,1,2], meaning each
			// new column takes its data from the same old position.
			for (int i = 0; i < newDefinition.ColumnCount; ++i)
				dataFromColumns.Add(i);

			// -- Drop instructions -------------------------------------------------
			foreach (string key in constraintsToDrop) {
				// drop indices
				Key constraintToDrop = null;
				// Names are compared with the TurboDB identifier comparison, not a plain string
				// equality.
				foreach (Key k in newDefinition.Keys)
					if (k.Name.IsTdbIdentifierEqual(key)) {
						constraintToDrop = k;
						break;
					}

				if (constraintToDrop != null) {
					newDefinition.RemoveKey(constraintToDrop);
					// A named key has an index of its name, which would keep the rows unique.
					newDefinition.Indexes.Remove(newDefinition.GetIndex(constraintToDrop.Name));
				}
				else {
					// drop check
					CheckConstraint checkConstraintToDrop = null;
					foreach (CheckConstraint cc in newDefinition.Checks)
						if (cc.Name.IsTdbIdentifierEqual(key)) {
							checkConstraintToDrop = cc;
							break;
						}
					if (checkConstraintToDrop != null)
						newDefinition.Checks.Remove(checkConstraintToDrop);
					else {
						// drop foreign key
						ForeignKey fkToDrop = null;
						foreach (ForeignKey fk in newDefinition.ForeignKeys)
							if (fk.Name.IsTdbIdentifierEqual(key)) {
								fkToDrop = fk;
								break;
							}
						if (fkToDrop != null)
							newDefinition.RemoveForeignKey(fkToDrop);
						else
							throw new TurboDBException("Constraint '{0}' does not exist in table '{1}'.", null, key, tableName);
					}
				}
			}

			// Complete the definition of the 'new' table before applying the column changes
			newDefinition.Setup(true);

			// Now create the new table definition from the original table definition

			foreach (ColumnModification columnChange in this.columnChanges) {
				// An added column is appended at the end and has no source data, so -1 is appended
				// too; [0,1,2] becomes [0,1,2,-1].
				if(columnChange.type == ColumnModificationType.Add) {
                    ApplyAddedColumn(newDefinition, columnChange.newDefinition);
                    dataFromColumns.Add(-1);
                }
				else if (columnChange.type == ColumnModificationType.Drop) {
					ColumnDefinition columnToRemove = newDefinition.ColumnDefinitions.FindColumn(columnChange.previousName);
					if (columnToRemove == null)
						throw new TurboDBException("Column to drop '{0}' does not exist in table '{1}'.", null, columnChange.previousName, originalTable.Name);
					// The mapping entry is removed at the column's current position, before
					// ApplyDeletedColumn removes the column itself, so both lists stay aligned;
					// dropping the second column turns [0,1,2,-1] into [0,2,-1].
					dataFromColumns.RemoveAt(newDefinition.ColumnDefinitions.IndexOf(columnToRemove));
					ApplyDeletedColumn(newDefinition, columnChange.previousName);
				}
				else if (columnChange.type == ColumnModificationType.Modify)
					ApplyModifiedColumn(newDefinition, columnChange.newDefinition);
				else if (columnChange.type == ColumnModificationType.Rename)
					ApplyRenamedColumn(newDefinition, columnChange.previousName, columnChange.newDefinition.Name);
			}

			// Setup any new keys/indices
			foreach (KeyDefinition keyDef in newKeyDefinitions) {
				// Key columns are resolved against the definition after all column changes, so a
				// new key can name an added or renamed column, and positions match the final
				// column order.
				Key key = new Key(keyDef.isPrimary);
				key.Name = keyDef.name;
				foreach (string columnName in keyDef.columnNames) {
					int columnIndex = newDefinition.ColumnDefinitions.FindColumnIndex(columnName);
					if (columnIndex < 0)
						throw new TurboDBException("Cannot add key '{0}' because column '{1}' does not exist.", null, keyDef.name, columnName);
					key.AddColumn(columnIndex);
				}

				// add it to the table
				newDefinition.CreateKey(key);
			}

			// Setup any new checks
			foreach (CheckConstraint check in newChecks)
				newDefinition.AddCheck(check);

			// Setup any new foreign keys
			foreach (ForeignKey foreignKey in newForeignKeys)
				newDefinition.AddForeignKey(foreignKey);

			// Now check everything for validity
			newDefinition.CheckColumnDefinitions();
			newDefinition.InitSystemIndexes();
            
			EncryptionAlgorithm tableEncryptionAlgorithm;
			// None here means "keep the table's current algorithm": if the statement sets no
			// algorithm, the original table's algorithm is used, or None if the table had no
			// encryption.
			if (encryptionAlgorithm == EncryptionAlgorithm.None)
				tableEncryptionAlgorithm = (originalTable.Encryption != null) ? originalTable.Encryption.Algorithm : EncryptionAlgorithm.None;
			else tableEncryptionAlgorithm = encryptionAlgorithm;

			// A null password keeps the original table's password, or an empty string for an
			// unencrypted table. For example, setting only a new password on an encrypted table
			// keeps its algorithm and changes its password.
			string tablePassword = (password == null)
					? ((originalTable.Encryption != null) ? originalTable.Encryption.Password : "")
					: password;
			if ((tableEncryptionAlgorithm != EncryptionAlgorithm.None) && String.IsNullOrEmpty(tablePassword))
				throw new TurboDBException("Password must not be empty if encryption is defined.");
            
			newDefinition.Encryption = Encryption.CreateEncryption(tableEncryptionAlgorithm, tablePassword);
			// dataFromColumns tells the catalog, for each column of the new table, which column of
			// the old table to copy values from; -1 entries have no source.
			session.MainCatalog.ReplaceBaseTable(session, originalTable, newDefinition, dataFromColumns);
			// Update originalTable so that it points to the new structure 
			originalTable = session.MainCatalog.GetTable(tableName, true) as BaseTable;
			// A non-negative result is added to the total by Command.Execute, so this reports the
			// row count of the rebuilt table.
			return newDefinition.RecordCount;
		}
                

		private void ApplyAddedColumn(BaseTable table, ColumnDefinition columnDefinition)
		{
			table.ColumnDefinitions.Add(columnDefinition);
		}
		

		private void ApplyDeletedColumn(BaseTable table, string columnName)
		{
			// Refuses the drop if anything still depends on the column: a key, a check, another
			// calculated column, one of this table's foreign keys, a foreign key of any catalog
			// table that refers to this table through an index on the column, or a non-system
			// index.
			ColumnDefinition deletedColumnDef = table.ColumnDefinitions.FindColumn(columnName);
			int deletedIndex = table.ColumnDefinitions.IndexOf(deletedColumnDef);
			if (deletedIndex < 0)
				throw new TurboDBException("Column '{0}' not found in table '{1}'.", null, columnName, tableName);

			// Make sure the column to be deleted...
			foreach (Key key in table.Keys) {
				// ... is not in a key,
				foreach (int columnIndex in key.Columns)
					if (columnIndex == deletedIndex)
						throw new TurboDBException("Column '{0}' cannot be dropped because it is part of key '{1}'.", null, columnName, key.Name);
			}
			// A single visitor is reused. A search condition or expression is traversed with the
			// column name set, and a non-null ColumnReference afterwards means that the column is
			// referenced.
			RefersToVisitor v = refersToVisitor;
			v.ScopeName = null;
			v.ColumnName = columnName;
			// ... is not in a constraint,
			foreach (CheckConstraint c in table.Checks) {
				c.SearchCondition.Traverse(v);
				if (v.ColumnReference != null)
					throw new TurboDBException("Column '{0}' cannot be dropped because it is part of constraint '{1}'.", null, columnName, c.Name);
			}
			// ... is not in an expression of a calculated column,
			v.ScopeName = null;
			v.ColumnName = columnName;
			foreach (ColumnDefinition cd in table.ColumnDefinitions) {
				if (cd != deletedColumnDef)
					if (cd.Expression != null) {
					    cd.Expression.Traverse(v);
					    if (v.ColumnReference != null)
						    throw new TurboDBException("Column '{0}' cannot be dropped because it is part of the expression for column '{1}'.", null, columnName, cd.Name);
				    }
			}
			// ... does not reference another table (via foreign key),
			foreach (ForeignKey fk in table.ForeignKeys) {
				int pos = 0;
				string element;
				// The foreign key's index specification is a comma-separated list of column names,
				// and each element is compared with the column being dropped.
				while (fk.IndexSpecification.SplitSeparatedList(',', ref pos, out element))
					if (element.IsTdbIdentifierEqual(deletedColumnDef.Name))
						throw new TurboDBException("Column '{0}' cannot be dropped because it is used in foreign key '{1}'.", null, columnName, fk.Name);
			}
			// ... is not used for foreign key constraints in other tables,
			foreach (Table t in session.MainCatalog.Tables) {
				// Scans every table in the catalog, this one included, for foreign keys whose
				// parent is this table and whose parent index uses the column.
				foreach (ForeignKey fk in t.ForeignKeys)
					if (fk.ParentTable.Name.IsTdbIdentifierEqual(table.Name) && fk.ParentIndex.Definition.RefersTo(deletedColumnDef.Name))
						throw new TurboDBException("Column '{0}' cannot be dropped because it is required for foreign key '{1}' of table '{2}'.", null, deletedColumnDef.Name, fk.Name, t.Name);
			}
			// ... is not necessary for an index (except system-indices).
			foreach (Index index in table.Indexes)
				if (!index.IsSystem && index.Definition.RefersTo(deletedColumnDef.Name))
					throw new TurboDBException("Column '{0}' cannot be dropped because it is used in index '{1}'.", null, columnName, index.Name);

			// Now remove the column
			table.ColumnDefinitions.RemoveAt(deletedIndex);
		}


		private void ApplyModifiedColumn(BaseTable table, ColumnDefinition newDefinition)
		{
			ColumnDefinition cd = table.ColumnDefinitions.FindColumn(newDefinition.Name);
			int i = table.ColumnDefinitions.IndexOf(cd);
			// The replacement goes into the same slot, so the column's position and its entry in
			// dataFromColumns stay as they were.
			table.ColumnDefinitions[i] = newDefinition;
		}


		private void ApplyRenamedColumn(BaseTable table, string prevColumnName, string newColumnName)
		{
			ColumnDefinition cd = table.ColumnDefinitions.FindColumn(prevColumnName);
			cd.Name = newColumnName;
		}


		#region Inner types and Fields
		

		private string tableName;
		private EncryptionAlgorithm encryptionAlgorithm;
		private string password;

		class ColumnModification
		{

			public ColumnModification(ColumnModificationType type, string previousName, ColumnDefinition newDefinition)
			{
				this.type = type;
                this.previousName = previousName;
				this.newDefinition = newDefinition;
			}


			public ColumnModificationType type;
			public string previousName;
			public ColumnDefinition newDefinition;
		}

		/// <summary>
		/// Order matters here: DoExecute replays these changes in the order they were added.
		/// </summary>
		List<ColumnModification> columnChanges = new List<ColumnModification>();
		List<KeyDefinition> newKeyDefinitions = new List<KeyDefinition>(10);
		List<CheckConstraint> newChecks = new List<CheckConstraint>(10);
		List<ForeignKey> newForeignKeys = new List<ForeignKey>(10);
		List<String> constraintsToDrop = new List<string>(10);
		/// <summary>
		/// Shared by every ApplyDeletedColumn call on this statement.
		/// </summary>
		RefersToVisitor refersToVisitor = new RefersToVisitor();
                	        
		enum ColumnModificationType
		{
			Add, Drop, Rename, Modify
		};

		#endregion
	}
}
