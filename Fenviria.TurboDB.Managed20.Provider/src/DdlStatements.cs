/*
 * DDL statements that rename or drop a base table or index, and drop a stored routine. Each runs
 * the same sequence. Setup resolves the named objects from the session and fails early if any is
 * missing. AddLockRequests then asks for a write lock on the object's locker, so Setup must run
 * first because it fills the table field. DoExecute makes the change and refreshes the catalog's
 * system tables unless a system table is involved, and it returns -1 because no rows are counted.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// An empty or null oldName selects a table rename; otherwise oldName names an index of
	/// tableName that is renamed to newName.
	/// </summary>
	internal class RenameStatement : DdlStatement
	{
		internal RenameStatement(LocalSession database, string tableName, string oldName, string newName)
			: base(database)
		{
			this.tableName = tableName;
			this.oldName = oldName;
			this.newName = newName;
		}

		internal override string SqlText
		{
			get
			{
				if (string.IsNullOrEmpty(oldName))
					return string.Format("RENAME TABLE '{0}' TO '{1}'", tableName, newName);
				else
					return string.Format("RENAME INDEX '{0}'.'{1}' TO '{2}'", tableName, oldName, newName);
			}
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
			this.table = session.GetTable(tableName) as BaseTable;
			if (table == null) throw new TurboDBException("Table '{0}' not found or not a base table.", null, tableName);
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			lockClient.AddLockRequest(table.Locker, LockType.Writing);
		}

		internal override int DoExecute()
		{
			// Find the table
			BaseTable table = session.GetTable(tableName) as BaseTable;
			if (table == null) throw new TurboDBException(string.Format("'{0}' is not a base table", tableName));
			if (string.IsNullOrEmpty(oldName))
			{
				// Rename table storage
				session.MainCatalog.RenameBaseTable(table, this.newName, false);
				// The table list is refreshed unless both the old and the new name start with
				// "sys_", so renaming a user table to "sys_x" or back still refreshes it.
				if (!tableName.StartsWith("sys_") || !this.newName.StartsWith("sys_"))
					session.MainCatalog.UpdateTableSystemTables();
			}
			else
			{
				// Find the index
				Index index = table.GetIndex(oldName);
				if (index == null) throw new TurboDBException(string.Format("Index '{0}' not found in table '{1}'", oldName, tableName));
				// Rename index storage
				table.RenameIndex(index, this.newName);
				// Index changes are committed on the table before the index system tables are
				// refreshed.
				table.CommitChanges();
				if (!table.Name.StartsWith("sys_"))
					session.MainCatalog.UpdateIndexSystemTables();
			}
			return -1;
		}

		#region Fields
		
		private string tableName;
		private string oldName;
		private string newName;
		private BaseTable table;
		
		#endregion
	}
	
	
	internal class DropStatement : DdlStatement
	{
		// either table or index will be deleted

		internal DropStatement(LocalSession session, string tableName, string objectName)
			: base(session)
		{
			if (String.IsNullOrEmpty(tableName)) throw new ArgumentNullException(tableName);
			this.tableName = tableName;
			this.objectName = objectName;
		}

		internal override string SqlText
		{
			get
			{
				if (objectName == null)
					return "DROP TABLE " + tableName;
				else
					return "DROP INDEX " + tableName + '.' + objectName;
			}
		}
		
		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
			table = session.GetTable(tableName) as BaseTable;
			if (table == null) throw new TurboDBException("Table '{0}' could not be found or is not a base table.", null, tableName);
			// Only an index drop resolves the index here, so DoExecute can delete it without
			// looking it up again.
			if (!String.IsNullOrEmpty(objectName))
			{
				index = table.GetIndex(objectName);
				if (index == null) throw new TurboDBException("Index '{0}.{1}' could not be found.", null, tableName, objectName);
			}
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			lockClient.AddLockRequest(table.Locker, LockType.Writing);
		}

		internal override int DoExecute()
		{
			if (String.IsNullOrEmpty(objectName))
			{
				// The locker is read before erasing so the write lock granted through
				// AddLockRequests can still be released, and the locker then removed from the lock
				// manager once the table is gone.
				ILocker locker = table.Locker;
				session.EraseBaseTable(table);
				session.LockClient.ReleaseLock(locker, LockType.Writing);
				Database.TheDatabase.LockManager.RemoveLocker(locker);
				if (!table.Name.StartsWith("sys_"))
					session.MainCatalog.UpdateTableSystemTables();
			}
			else
			{
				table.DeleteIndex(index);
				table.CommitChanges();
				if (!table.Name.StartsWith("sys_"))
					session.MainCatalog.UpdateIndexSystemTables();
			}
			return -1;
		}

		#region Fields

		private string tableName;
		private string objectName;
		private BaseTable table;
		private Index index;

		#endregion
	}

	
	internal class DropRoutineStatement : DdlStatement
	{
	
		public DropRoutineStatement(LocalSession session, string routineName)
			: base(session)
		{
			if (String.IsNullOrEmpty(routineName)) throw new ArgumentNullException(routineName);
			this.routineName = routineName;
		}

		internal override string SqlText
		{
			get
			{
				return "DROP PROCEDURE " + routineName;
			}
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(variables);
			this.userRoutinesTable = session.GetTable("sys_UserRoutines");
			// Builds a nested DELETE against sys_UserRoutines with the condition Name =
			// routineName and sets it up now, so DoExecute can run it directly.
			deleteFunctionStatement = new DeleteStatement(session);
			deleteFunctionStatement.SetTableName("sys_UserRoutines");
			deleteFunctionStatement.SetSearchCondition(SearchCondition.CreateScalarComparison(false,
				Expression.CreateColumnReferenceExpression(null, "Name", false), ComparisonOperator.Equal,
				Expression.CreateLiteralExpression(routineName, false)));
			deleteFunctionStatement.Setup(variables);
		}
		
		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			lockClient.AddLockRequest(userRoutinesTable.Locker, LockType.Writing);
		}
		
		internal override int DoExecute()
		{
			// A row count of zero means no catalog row matched the name, which is reported as a
			// missing routine before the in-memory routine list is touched.
			if (deleteFunctionStatement.DoExecute() <= 0)
				throw new TurboDBException("User-defined routine '{0}' not found.", null, routineName);
			RoutineInfo routine = session.MainCatalog.UserRoutines.FindRoutine(routineName, null);
			session.MainCatalog.UserRoutines.RemoveRoutine(routine);
			return -1;
		}
		
		#region Fields
		
		private string routineName;
		private Table userRoutinesTable;
		private DeleteStatement deleteFunctionStatement;
		
		#endregion
	}
}
