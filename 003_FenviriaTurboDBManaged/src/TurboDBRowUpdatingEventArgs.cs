using System.Data;
using System.Data.Common;


namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Handles the event that occurs before an <see cref="TurboDBDataAdapter"/> updates the <see cref="DataSet"/>.
	/// </summary>
	public class TurboDBRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		/// <summary>
		/// Wraps the base arguments so adapter events carry a TurboDBCommand.
		/// </summary>
		internal TurboDBRowUpdatingEventArgs(DataRow dataRow, TurboDBCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(dataRow, command, statementType, tableMapping)
		{
		}

	} // class TurboDBRowUpdatingEventArgs
}
