using System;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Passed when a table needs a password; the handler fills in Password and sets Retry to try
	/// again.
	/// </summary>
	public sealed class TurboDBPasswordNeededEventArgs : System.EventArgs {
		public string TableName;
		public string Password;
		public bool Retry;

		/// <summary>
		/// Creates the arguments for the given table with an empty password and no retry.
		/// </summary>
		public TurboDBPasswordNeededEventArgs(string tableName) {
			TableName = tableName;
			// Starts with an empty password and no retry, so a handler that changes nothing makes
			// no new attempt.
			Password = "";
			Retry = false;
		}
	}
}
