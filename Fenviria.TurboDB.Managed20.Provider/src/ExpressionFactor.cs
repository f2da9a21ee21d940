/*
 * Wraps a parenthesised sub-expression so it can appear as a factor inside a term. Prepare and
 * Calculate delegate to the inner expression, and the result is copied into this factor's own
 * value. That value's type is inverted when the factor is negative, so Factor.Calculate can then
 * flip the sign.
 */
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class ExpressionFactor : Factor {

		Expression expression;

		internal ExpressionFactor(bool isNegative, Expression expression)
			: base(isNegative) {
				this.expression = expression;
		}

		internal ExpressionFactor(ExpressionFactor source) : base(source) {
			this.expression = source.expression.Clone();
		}
		
		internal override Factor Clone() {
			return new ExpressionFactor(this);
		}

		internal override string SqlText {
			get {return "(" + expression.SqlText + ")";}
		}

		internal override bool IsConstant {
			get {return expression.IsConstant;}
		}

		internal Expression Expression {
			get {return expression;}
		}

		internal void SetExpression(Expression expression) {
			this.expression = expression;
		}

		/// <summary>
		/// Visits this factor first, and descends into the inner expression only when the visitor
		/// asks to continue.
		/// </summary>
		internal override bool Traverse(IExpressionVisitor visitor) {
			bool recurse = base.Traverse(visitor);
			if(recurse)
				expression.Traverse(visitor);
			return recurse;
		}
		
		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			expression.Prepare(primaryContext, secondaryContext, sessionServices);
			value = expression.Value.Domain.GetInvertedDomain(negative).CreateDataValue();
		}

		internal override bool IsPrepared() {
			return expression.IsPrepared;
		}

		internal override void Unprepare() {
			this.value = null;
			expression.Unprepare();
		}

		protected override void DoCalculate() {
			expression.Calculate();
			// This factor's value is a separate object created in Prepare, so the negation applied
			// afterwards does not alter the inner expression's value.
			this.value.Assign(expression.Value, false);
		}
	} // class ExpressionFactor
} // namespace Fenviria.TurboDBManaged
