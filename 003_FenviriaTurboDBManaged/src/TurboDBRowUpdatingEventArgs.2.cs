using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// The TurboDBRowUpdatingEventArgs will be initialized by the Adapter.
	/// </summary>
	public class TurboDBRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		/// <summary>
		/// Takes a TurboDBCommand rather than any IDbCommand, unlike the updated arguments.
		/// </summary>
		internal TurboDBRowUpdatingEventArgs(
			DataRow dataRow, 
      TurboDBCommand command,
			StatementType statementType,
			DataTableMapping tableMapping)
			: base(dataRow, command, statementType, tableMapping)
		{
		}
	}
}
