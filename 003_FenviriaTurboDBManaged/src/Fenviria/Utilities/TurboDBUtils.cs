/*
 * Defines the logging callback signature and its severity levels, ordered from Trace through None.
 */
using System;

namespace Fenviria.Utilities {
  public delegate void TurboDBLogEvent(DateTime timestamp, TurboDBLogLevel level, String message);

  public enum TurboDBLogLevel : int {
    Trace = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    None = 4
  }
  
}
