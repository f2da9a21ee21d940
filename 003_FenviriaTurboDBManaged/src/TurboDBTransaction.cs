/*
 * Wraps the connection's session transaction. Commit and Rollback require an open connection,
 * detach the transaction from the connection and then tell the session to finish it. The reported
 * isolation level is always ReadCommitted.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged {
   public sealed class TurboDBTransaction : DbTransaction {
      private TurboDBConnection connection;

      internal TurboDBTransaction(TurboDBConnection connection) {
         this.connection = connection;
      }

      public override void Commit() {
         if (connection.State != ConnectionState.Open)
            throw new InvalidOperationException("Connection is not open");
         // The connection forgets this transaction before the session call, so it stays detached
         // even if the commit throws.
         connection.CurrentTransaction = null;
         connection.Session.CommitTransaction();
      }

      protected override DbConnection DbConnection {
         get { return connection; }
      }

      public override IsolationLevel IsolationLevel {
         get { return IsolationLevel.ReadCommitted; }
      }

      public override void Rollback() {
         if (connection.State != ConnectionState.Open)
            throw new InvalidOperationException("Connection is not open");
         connection.CurrentTransaction = null;
         connection.Session.RollbackTransaction();
      }
   }
}
