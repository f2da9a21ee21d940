using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// The TurboDBRowUpdatedEventArgs will be initialized by the Adapter.
	/// </summary>
	public sealed class TurboDBRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		/// <summary>
		/// Internal constructor, so only this assembly creates these arguments; all values go
		/// straight to RowUpdatedEventArgs.
		/// </summary>
		internal TurboDBRowUpdatedEventArgs(
                    DataRow dataRow, 
										IDbCommand command,
										StatementType statementType,
										DataTableMapping tableMapping)
			: base(dataRow, command, statementType, tableMapping)
		{
		}
	}
}
