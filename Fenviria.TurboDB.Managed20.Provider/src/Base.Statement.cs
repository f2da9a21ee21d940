/*
 * Base of all statements. Execute requests the statement's locks, acquires them, runs DoExecute
 * and then releases the locks. Outside a transaction all locks are released; inside one, the
 * obtained locks are kept for the transaction. By default a statement yields no result sets.
 */
using System;
using System.Collections.Generic;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal abstract class Statement : IDisposable
	{
		
		internal abstract string SqlText { get; }
		
		
		internal abstract int DoExecute();
	    

		public Statement(LocalSession session)
		{
			this.session = session;
		}

		
		public Statement(Statement source)
		{
			session = source.session;
		}


		internal virtual IEnumerable<ICursor> ResultSets {
			get { yield break; }
		}


		internal virtual void Setup(VariableSet variables)
		{
		}

		

		
		internal int Execute(ILockClient lockClient)
		{
			AddLockRequests(lockClient);
			lockClient.AcquireLocks();
			try {
				return DoExecute();
			} finally {
				// If a transaction is running we need to hold on to the locks. Otherwise we release them without exceptions.
				if (session.CurrentTransaction == null)
					lockClient.ReleaseAllLocks();
				else
					lockClient.ReleaseObtainedLocks(true);
			}
		}


		internal virtual void AddLockRequests(ILockClient lockClient)
		{
			// Every override calls this first, so a closed session fails before any table lock is
			// requested.
			if (!session.IsOpen())
				throw new TurboDBObjectUnavailableException("session");
		}


		public virtual void Dispose()
		{
			session = null;
		}


		#region Fields

		protected LocalSession session;

		#endregion
	}
}
