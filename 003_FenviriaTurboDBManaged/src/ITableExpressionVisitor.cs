namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ITableExpressionVisitor
  /// </summary>
  interface ITableExpressionVisitor {
    /// <summary>
    /// Visitor for table expressions; the result reports success.
    /// </summary>
    bool Perform(TableExpressionNode tableExpression);
  }
}
