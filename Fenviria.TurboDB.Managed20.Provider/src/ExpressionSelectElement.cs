/*
 * Holds one select-list item, an expression with an optional output name, and turns it into a
 * result field. A plain column reference becomes a renamed alias of the field it names. Any other
 * expression becomes a calculated field.
 */
namespace Fenviria.TurboDBManaged {
	internal class ExpressionSelectElement : SelectElement {

		internal ExpressionSelectElement(string name, Expression expression) {
			this.name = name;
			this.expression = expression;
		}

		/// <summary>
		/// The expression is cloned rather than shared, and the name string is reused.
		/// </summary>
		internal ExpressionSelectElement(ExpressionSelectElement source) {
			name = source.name;
			expression = source.expression.Clone();
		}

		internal override SelectElement Clone() {
			return new ExpressionSelectElement(this);
		}

		internal override string SqlText { get { return expression.SqlText; } }

		/// <summary>
		/// When no name was given, the expression's SQL text is used; for example, an unnamed a+1
		/// is named by its text.
		/// </summary>
		internal string EffectiveName {
			get {
				if (name != null)
					return name;
				else
					return SqlText;
			}
		}

		internal Expression Expression { get { return expression; } }

		internal override void CreateFields(FieldList fields, IFields primaryContext, IFields parameters, string aliasName) {
			if (expression.IsColumnReference) {
				ColumnReference colRef = expression.GetFactor() as ColumnReference;
				// The column is looked up in the primary context first and then in the parameters.
				// If neither has it, f stays null and is wrapped as it is.
				Field f = primaryContext.Find(colRef.TableName, colRef.ColumnName);
				if (f == null)
					f = parameters.Find(colRef.TableName, colRef.ColumnName);

				// An explicit name wins over the column name, and the field list then makes the
				// chosen name unique.
				string altName = fields.MakeUniqueName(name == null ? colRef.ColumnName : name);
				fields.Add(new RenameField(aliasName ?? "", altName, f));
			} else {
				string altName = fields.MakeUniqueName(EffectiveName);
				// Non-column expressions take the scope "_Calc" when no alias is given.
				fields.Add(new CalculatedField(aliasName ?? "_Calc", altName, expression));
			}
		}

		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			expression.Prepare(primaryContext, secondaryContext, sessionServices);
		}

		internal override void Unprepare() {
			expression.Unprepare();
		}

		string name; // may be null
		Expression expression;
	}
}
