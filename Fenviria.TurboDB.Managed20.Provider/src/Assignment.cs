/*
 * Holds one column = expression pair. Prepare binds both sides against the given field contexts
 * and checks that the value can be stored in the column. Execute then computes the expression and
 * writes it into the bound field. Prepare must run before Execute, because Execute reads the field
 * and value that Prepare sets up.
 */
namespace Fenviria.TurboDBManaged {
	internal class Assignment {
		ColumnReference	columnReference;
		Expression		expression;

		internal Assignment(string columnName, Expression expression) {
			// No table name is given, so SqlText renders only the bracketed column name.
			this.columnReference = new ColumnReference(null, columnName);
			this.expression = expression;
		}

		internal Assignment(Assignment source) {
			this.columnReference = (ColumnReference)source.columnReference.Clone();
			this.expression = source.expression.Clone();
		}
		
		internal Assignment Clone() {
			return new Assignment(this);
		}

		internal string SqlText {
			get {
				return columnReference.SqlText + " = " + expression.SqlText;
			}
		}

		internal void Execute() {
			expression.Calculate();
			expression.Value.AssignTo(columnReference.Field, false);
		}

		internal void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			expression.Prepare(primaryContext, secondaryContext, sessionServices);
			columnReference.Prepare(primaryContext, secondaryContext, sessionServices);
			if (columnReference.Field.IsReadOnly)
				throw new TurboDBException("'" + columnReference.SqlText + "' is read-only and cannot be assigned to");
			if(!expression.Domain.CanConvertTo(columnReference.Domain)) {
				if (!expression.TryForceDomain(columnReference.Domain))
					throw new TurboDBTypeMismatchException(columnReference.Domain, expression.Domain);
				// After a successful force the expression is prepared again, so its nodes pick up
				// the new type.
				expression.Prepare(primaryContext, secondaryContext, sessionServices);
			}
		}
	} // class Assignment
} // namespace Fenviria.TurboDBManaged
