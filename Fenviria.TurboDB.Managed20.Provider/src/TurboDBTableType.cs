namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Table levels for the kinds of tables the engine creates itself.
	/// </summary>
	internal static class TurboDBTableType {
		/// <summary>
		/// Temporary tables are created at the current table level.
		/// </summary>
		internal const short Temporary = Database.currentTableLevel;
	}
}
