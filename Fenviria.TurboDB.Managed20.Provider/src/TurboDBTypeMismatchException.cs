using System;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// A value of one domain cannot be used where another domain is required.
	/// </summary>
	public class TurboDBTypeMismatchException : TurboDBException {

		internal TurboDBTypeMismatchException(Domain targetDomain, Domain sourceDomain)
			: base("Type mismatch: {0} expected, {1} found", null, targetDomain.SqlText, sourceDomain.SqlText) {
		}

		/// <summary>
		/// With comparable set, neither domain can be converted into the other.
		/// </summary>
		internal TurboDBTypeMismatchException(Domain domain1, Domain domain2, bool comparable)
			: base("Type mismatch: {0} and {1} are not comparable", null, domain1.SqlText, domain2.SqlText) {
		}
	}
}
