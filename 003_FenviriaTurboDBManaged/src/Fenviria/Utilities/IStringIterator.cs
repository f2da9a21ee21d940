namespace Fenviria.Utilities {
  /// <summary>
  /// Summary description for IStringIterator
  /// </summary>
  interface IStringIterator {
    /// <summary>
    /// Length and indexer give read-only character access.
    /// </summary>
    int Length { get; }
    char this[int index] { get; }
  }
}
