/*
 * Storage error passing a message, an inner exception and format arguments to TurboDBException.
 */
using System;

namespace Fenviria.TurboDBManaged {
	public class TurboDBStorageException : TurboDBException {
		internal TurboDBStorageException(string message, Exception innerException, params object[] args)
			: base(message, innerException, args) {
		}
	}

}
