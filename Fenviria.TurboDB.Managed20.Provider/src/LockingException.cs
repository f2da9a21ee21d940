/*
 * Signals locking failures, such as a timeout or a duplicate record lock.
 */
using System;

namespace Fenviria.TurboDBManaged {
	internal class LockingException : Exception {

		internal LockingException(string message)
			: base(message) {
		}
		
	}
}
