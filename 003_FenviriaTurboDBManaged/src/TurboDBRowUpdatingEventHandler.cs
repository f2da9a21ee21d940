/*
 * Delegate type for handlers that take a sender and TurboDBRowUpdatingEventArgs.
 */
using System;

namespace Fenviria.TurboDBManaged {
  public delegate void TurboDBRowUpdatingEventHandler(Object sender, TurboDBRowUpdatingEventArgs e);
}
