#if TURBODB_OWN_DATA_TYPES
using System;


namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Base for transactions. Dispose(true) is forwarded to the overridable Dispose(bool), which
	/// does nothing here.
	/// </summary>
	public abstract class DbTransaction : IDisposable
	{
		public abstract void Commit();

		#region Properties

		protected abstract DbConnection DbConnection { get; }
		public abstract IsolationLevel IsolationLevel { get; }

		#endregion


		public abstract void Rollback();

		#region IDisposable Members
		
		public void Dispose()
		{
			Dispose(true);
        }

		protected virtual void Dispose(bool disposing)
		{
        }

		#endregion
	}
}
#endif
