/*
 * Delegate type for handlers that take a sender and TurboDBRowUpdatedEventArgs.
 */
using System;

namespace Fenviria.TurboDBManaged {
  public delegate void TurboDBRowUpdatedEventHandler(Object sender, TurboDBRowUpdatedEventArgs e);
}
