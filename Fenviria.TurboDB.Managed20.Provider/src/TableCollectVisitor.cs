/*
 * For each TableAccess node visited, adds a request for the configured lock type on its table's
 * locker to the lock client; every node returns true.
 */
namespace Fenviria.TurboDBManaged
{
	internal class TableCollectVisitor : IExpressionVisitor
	{
		public TableCollectVisitor(ILockClient lockClient, LockType lockType)
		{
			this.lockClient = lockClient;
			this.lockType = lockType;
		}

		#region IExpressionVisitor Members

		public bool Perform(object node)
		{
			if (node is TableAccess)
				lockClient.AddLockRequest(((TableAccess)node).Accessor.Table.Locker, lockType);
			return true;
		}

		#endregion

		ILockClient lockClient;
		LockType lockType;
	}
}
