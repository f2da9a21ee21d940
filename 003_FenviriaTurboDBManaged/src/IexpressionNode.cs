namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for IExpressionNode
  /// </summary>
  interface IExpressionNode {
    /// <summary>
    /// Reports whether the node is a literal value.
    /// </summary>
    bool IsLiteral { get; }
  }
}
