/*
 * Syntax error passing a message and an inner exception, without format arguments, to
 * TurboDBException.
 */
using System;

namespace Fenviria.TurboDBManaged {
	public class TurboDBSyntaxException : TurboDBException {
		
		internal TurboDBSyntaxException(string message, Exception innerException)
			: base(message, innerException) {
		}

	}

}
