/*
 * Visits expression nodes and, for each table access it finds, asks the lock client for a lock of
 * the configured type on that table's locker. Every node, table access or not, gets true as the
 * result.
 */
namespace Fenviria.TurboDBManaged {
   internal class TableCollectVisitor : IExpressionVisitor {

      public TableCollectVisitor(ILockClient lockClient, LockType lockType) {
         this.lockClient = lockClient;
         this.lockType = lockType;
      }

      #region IExpressionVisitor Members

      public bool Perform(object node) {
         if (node is TableAccess)
            lockClient.AddLockRequest(((TableAccess)node).Accessor.Table.Locker, lockType);
         return true;
      }

      #endregion

      private ILockClient lockClient;
      private LockType lockType;
   }
}
