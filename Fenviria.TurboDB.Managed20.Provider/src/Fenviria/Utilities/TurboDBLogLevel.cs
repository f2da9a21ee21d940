/*
 * Defines five log levels whose integer values run 0 (Trace) to 4 (None), in declaration order.
 */
using System.Xml.Serialization;

namespace Fenviria.Utilities {
	public enum TurboDBLogLevel {
		Trace,
		Info,
		Warning,
		Error,
		None
	}
}
