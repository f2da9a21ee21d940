using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	class AlterCatalogStatement : DdlStatement
	{

		internal AlterCatalogStatement(LocalSession session) : 
			base(session)
		{
			// NOP
		}


		internal override string SqlText {
			get { return "ALTER CATALOG"; }
		}


		/// <summary>
		/// Existing locks are released first, presumably so compacting the catalog is not blocked
		/// by this session's own locks.
		/// </summary>
		internal override int DoExecute()
		{
			// First, we release any old locks (TableReader, TableWriter, ...)
			session.LockClient.ReleaseAllLocks();
			// Closing the session disposes its commands, this statement among them, so the
			// session is kept for the reopened database.
			LocalSession compressed = session;
            compressed.CompressDatabase();
			session = compressed;
			return -1;
		}
	}
}
