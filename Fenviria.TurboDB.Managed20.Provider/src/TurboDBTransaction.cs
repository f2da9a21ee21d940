/*
 * Ends a session transaction for a connection, reporting ReadCommitted as its isolation level.
 * Commit and Rollback both require an open connection, then detach this transaction from the
 * connection before asking the session to finish, so the connection no longer holds it even if
 * that call throws.
 */
using System;

namespace Fenviria.TurboDBManaged {
    public sealed class TurboDBTransaction : DbTransaction {
        TurboDBConnection connection;

        internal TurboDBTransaction(TurboDBConnection connection) {
            this.connection = connection;
        }

        public override void Commit() {
            if (connection.State != ConnectionState.Open) 
                throw new System.InvalidOperationException("Connection is not open");

            connection.CurrentTransaction = null;
            connection.Session.CommitTransaction();
        }

        protected override DbConnection DbConnection {
            get { return this.connection; }
        }

        public override IsolationLevel IsolationLevel {
            get { return IsolationLevel.ReadCommitted; }
        }

        public override void Rollback() {
            if (connection.State != ConnectionState.Open) 
                throw new System.InvalidOperationException("Connection is not open");

            connection.CurrentTransaction = null;
            connection.Session.RollbackTransaction();
        }
    }
}
