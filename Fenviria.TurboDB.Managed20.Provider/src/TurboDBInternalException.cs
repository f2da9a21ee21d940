/*
 * Internal error that derives directly from Exception and logs its message as an error when
 * constructed.
 */
using System;
using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged {

	public class TurboDBInternalException : Exception {

		internal TurboDBInternalException(string message)
			: base(message) {
			Log.LogError("Internal error: {0}", message);
		}

	}

}
