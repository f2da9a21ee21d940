namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for IExpressionVisitor
  /// </summary>
  interface IExpressionVisitor {
    /// <summary>
    /// The node is passed untyped, so each visitor decides which node kinds it handles.
    /// </summary>
    bool Perform(object node);
  }
}
