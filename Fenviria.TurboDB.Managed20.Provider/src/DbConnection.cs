#if TURBODB_OWN_DATA_TYPES
using System;

namespace Fenviria.TurboDBManaged
{
	#region StateChangeEventArgs

	/// <summary>
	/// Carries the connection state before and after a change for StateChange handlers.
	/// </summary>
	public sealed class StateChangeEventArgs : EventArgs
	{
		public StateChangeEventArgs(ConnectionState originalState, ConnectionState currentState)
		{
			this.originalState = originalState;
			this.currentState = currentState;
		}
		public ConnectionState CurrentState { get { return currentState; } set { currentState = value; } }
		public ConnectionState OriginalState { get { return originalState; } set { originalState = value; } }

		private ConnectionState currentState;
		private ConnectionState originalState;
	}

	#endregion
	

	/// <summary>
	/// Base for connections. Subclasses supply state, opening, closing and the factories for
	/// transactions and commands.
	/// </summary>
	public abstract class DbConnection : IDisposable
	{
		public virtual event StateChangeEventHandler StateChange;

		#region Properties

		public abstract string ServerVersion { get; }
		public abstract string Database { get; }
		public abstract string DataSource { get; }
		public abstract string ConnectionString { get; set; }
		public abstract ConnectionState State { get; }
		public abstract int ConnectionTimeout { get; }

		#endregion


		#region Methods

		public abstract void Open();
		public abstract void ChangeDatabase(string databaseName);
		public abstract void Close();

		#region IDataBase Members

		protected abstract DbTransaction BeginDbTransaction(IsolationLevel il);
		protected abstract DbCommand CreateDbCommand();

		/// <summary>
		/// Dispose(true) is called without suppressing finalisation; subclasses release resources
		/// by overriding Dispose(bool).
		/// </summary>
		public void  Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

		
		#endregion
	}
}
#endif
