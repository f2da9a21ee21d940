/*
 * Rebuilds one named index of a base table, or every index when the name is "*". A write lock on
 * the table is taken before the rebuild. In the "*" case, indexes that cannot be opened are
 * skipped, while a named index that does not exist throws.
 */
namespace Fenviria.TurboDBManaged
{
	class UpdateIndexStatement : DataStatement
	{

		public UpdateIndexStatement(LocalSession session, string tableName, string indexName) : 
			base(session)
		{
			this.tableName = tableName;
			this.indexName = indexName;
		}


		internal override string SqlText {
			get { return string.Format("UPDATE INDEX [{0}].[{1}]", tableName, indexName); }
		}


		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
		}
	    

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			Table table = session.GetTable(tableName);
			// A missing table throws here, while locks are still being requested and before any
			// are acquired.
			if (table == null)
				throw new TurboDBException("Table '{0}' not found.", null, tableName);
			lockClient.AddLockRequest(table.Locker, LockType.Writing);
		}
		

		internal override int DoExecute()
		{
			BaseTable table = session.GetTable(tableName) as BaseTable;
			if (table == null)
				throw new TurboDBException(string.Format("Table '{0}' is not a base table.", tableName));
			// Update all indices
			if (indexName == "*") {
				foreach (Index index in table.Indexes) {
					try {
						// Indexes are opened before rebuilding; one that fails to open with a
						// TurboDBException is skipped, and the rest are still rebuilt.
						table.EnsureIndexOpen(index);
					} catch (TurboDBException) {
						// Ignore indices which cannot be opened.
						continue;
					}
					table.RebuildIndex(index);
				}
			} else {
				// Find the wanted index.
				Index index = table.GetIndex(indexName);
				if (index == null)
					throw new TurboDBException("Index '{0}' does not exist for table '{1}'.", null, indexName, tableName);
				table.RebuildIndex(index);
			}
			return -1;
		}


		#region Fields

		private string tableName;
		private string indexName;

		#endregion
	}
}
