using System;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// A table, index or session is used while it is not open.
	/// </summary>
	public class TurboDBObjectUnavailableException : TurboDBException {

		internal TurboDBObjectUnavailableException(string objectName)
			: base("{0} is not available", null, objectName) {
		}
	}
}
