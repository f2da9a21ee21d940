/*
 * Implements the IN and NOT IN predicate, which tests a left expression against a list of set
 * expressions. Prepare prepares the base comparison and then each member. Each member's domain
 * must convert to the left domain or be forced to it, or a type-mismatch exception is raised.
 * Evaluate yields Unknown for a NULL left value, True at the first member that compares Equal, and
 * False otherwise. The result is inverted when the comparison is negated. Copies clone each member
 * expression.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged {
	internal class SetComparison : Comparison {
		/// <summary>
		/// The capacity of 100 only preallocates the list; more members can still be added.
		/// </summary>
		private List<Expression> SetExpressions = new List<Expression>(100);

		public SetComparison(bool negated, Expression leftExpression) 
			: base(negated, leftExpression, ComparisonOperator.In) {
		}


		public SetComparison(SetComparison setComparison) : base(setComparison) {
			foreach (Expression expression in setComparison.SetExpressions)
				SetExpressions.Add(expression.Clone());
		}


		public void AddSetExpression(Expression expression) {			
			SetExpressions.Add(expression);
		}


		internal override BooleanFactor Clone() {
			return new SetComparison(this);
		}


		internal override string SqlText {
			get {
				// The NOT flag is printed before IN when the comparison is negated.
				string sqlText = LeftExpression.SqlText;
				// With left x and members 1 and 2 this prints "x IN (1, 2)", or "x NOT IN (1, 2)"
				// when negated; an empty list gives "x IN ()".
				sqlText += Negated ? " NOT IN (" : " IN (";
				for (int i = 0; i < SetExpressions.Count; i++) {
					if (i > 0) sqlText += ", ";
					sqlText += SetExpressions[i].SqlText;
				}
				sqlText += ")";
				return sqlText;
			}
		}


		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare(primaryContext, secondaryContext, sessionServices);
			foreach (Expression expression in SetExpressions) {
				expression.Prepare(primaryContext, secondaryContext, sessionServices);
				// TryForceDomain is tried only when plain conversion fails, and the exception is
				// thrown only when both fail.
				if (!expression.Domain.CanConvertTo(LeftExpression.Domain))
					if (!expression.TryForceDomain(LeftExpression.Domain))
						throw new TurboDBTypeMismatchException(LeftExpression.Domain, expression.Domain);
			}
		}


		internal override void Unprepare() {
			foreach (Expression expression in SetExpressions)
				expression.Unprepare();
			// Members are unprepared first and the base comparison last, the reverse of Prepare.
			base.Unprepare();
		}


		internal override LogicalValue Evaluate() {
			LeftExpression.Calculate();
            LogicalValue result;
            // A NULL left value gives Unknown without calculating any member; when negated, that
            // Unknown is then passed through InvertLogicalValue.
            if (LeftExpression.Value.IsDBNull) result = LogicalValue.Unknown;
            else {
                result = LogicalValue.False;
                foreach (Expression expression in SetExpressions) {
                    expression.Calculate();
                    // The loop stops at the first Equal match, so later members are not
                    // calculated; if no member matches, the result stays False.
                    if (expression.Value.CompareTo(LeftExpression.Value, CompareOptions.Default) == CompareResult.Equal) {
                        result = LogicalValue.True;
                        break;
                    }
			    }
            }
            if (Negated) result = LogicalValue.InvertLogicalValue(result);
            return result;
		}


		internal override bool Traverse(IExpressionVisitor visitor) {
			// The visitor sees this node before its left expression and members; a false return
			// skips all children.
			bool cont = visitor.Perform(this);
			if (cont) {
				if (LeftExpression != null) LeftExpression.Traverse(visitor);
				foreach (Expression expression in SetExpressions)
					expression.Traverse(visitor);
			}
			return cont;
		}
	}

}
