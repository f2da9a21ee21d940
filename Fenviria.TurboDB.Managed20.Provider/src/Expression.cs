/*
 * Models the additive level of an SQL value expression as a left-leaning chain. Each node holds a
 * left Expression, an operator (sum, difference or concatenation) and a right Term, and a lone
 * Term forms the base case. Prepare walks the tree, binding columns and choosing a result type for
 * each node. Calculate then evaluates the tree bottom up into those prepared values, and Unprepare
 * drops them. Clone copies the whole tree, and Traverse lets visitors such as the aggregate finder
 * and the binding visitor walk every node.
 */
using System;
using System.Text;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

	internal class Expression {
		ExpressionType	type;
		Term			rightTerm;
		Expression		leftExpression;
		DataValue		value;

		public static Expression CreateColumnReferenceExpression(string scopeName, 
			string columnName, bool negative) 
		{
			// An empty scope name is normalised to null, so the column is treated as unqualified.
			if (String.IsNullOrEmpty(scopeName))
				scopeName = null;
			return new Expression(new Term(new ColumnReference(scopeName, columnName)));
		}

		public static Expression CreateLiteralExpression(object value, bool negative) {
			return new Expression(new Term(new Literal(value, negative)));
		}

		/// <summary>
		/// Ensures that identifiers that can be are fully resolved.  For instance, in a select (subquery) or a data table definition, all of the fields 
		/// already exist and will be known, so all of the otherwise unqualified column references can be bound to field names.
		/// </summary>
		public static void ManifestBindings(Expression expression) {
			ManifestBindingsVisitor visitor = new ManifestBindingsVisitor();
			expression.Traverse(visitor);
		}
		
		internal Expression(Factor factor) {
			rightTerm		= new Term(factor);
			type			= ExpressionType.Term;
			leftExpression	= null;
		}

		internal Expression(Term term) {
			rightTerm		= term;
			type			= ExpressionType.Term;
			leftExpression	= null;
		}
		
		/// <summary>
		/// Builds one link of the left-leaning chain. For a + b - c, the outer node would be a
		/// Difference with left expression a + b and right term c.
		/// </summary>
		internal Expression(Expression innerExpression, ExpressionType type, Term term) {
			this.type			= type;
			this.leftExpression = innerExpression;
			this.rightTerm		= term;
		}

		internal Expression(Expression source) {
			this.type = source.type;
			this.rightTerm = source.rightTerm.Clone();
			if(source.leftExpression != null) this.leftExpression = source.leftExpression.Clone();
			if(source.value != null) this.value = source.value.Clone();
		}
		
		internal Expression Clone() {
			return new Expression(this);
		}

		internal void ConvertToFactor(Factor factor) {
			// Unprepares first so no value from the old tree stays attached, then collapses this
			// node to a single factor.
			Unprepare();
			leftExpression = null;
			type           = ExpressionType.Term;
			rightTerm      = new Term(factor);
		}

		internal string SqlText {
			get {
				// Text is built right to left: the right term is written first, and the operator
				// and left side are inserted in front, so a - b - c reads back in source order.
				StringBuilder result = new StringBuilder(rightTerm.SqlText);
				switch(type) {
					case ExpressionType.Concatenation:
						result.Insert(0, " || ");
						result.Insert(0, leftExpression.SqlText);
						break;
					case ExpressionType.Difference:
						result.Insert(0, " - ");
						result.Insert(0, leftExpression.SqlText);
						break;
					case ExpressionType.Sum:
						result.Insert(0, " + ");
						result.Insert(0, leftExpression.SqlText);
						break;
				}
				return result.ToString();
			}
		}

		internal bool IsConstant {
			get {
				bool isConstant = rightTerm.IsConstant;
				if(isConstant && leftExpression != null)
					isConstant = leftExpression.IsConstant;
				return isConstant;
			}
		}

		/// <summary>
		/// Compares operator, right term and left side recursively. Factors compare by SQL text
		/// ignoring case, so [A] and [a] count as the same.
		/// </summary>
		internal bool IsSame(Expression expression) {
			bool sameness = rightTerm.IsSame(expression.Term);
			sameness &= this.type == expression.type;
			if(sameness && leftExpression != null)
				sameness = leftExpression.IsSame(expression.leftExpression);
			return sameness;
		}

		internal void Traverse(IExpressionVisitor visitor) {
			if(visitor.Perform(this)) {
				if(InnerExpression != null) leftExpression.Traverse(visitor);
				rightTerm.Traverse(visitor);
			}
		}

		internal Term Term {
			get {return rightTerm;}
		}
		
		internal ExpressionType Type {
			get {return type;}
		}
		
		internal Expression InnerExpression {
			get {return leftExpression;}
		}

		internal Domain Domain {
			get {
				if(value != null) return value.Domain;
				else return null;
			}
		}

		internal TurboDBType TurboDBType {
			get {return Domain.BaseType;}
		}

		internal bool IsFactor {
			get {return leftExpression == null && rightTerm.IsFactor;}
		}

		internal bool IsColumnReference {
			// A negated column such as -x is not treated as a plain column reference.
			get {return IsFactor && this.GetFactor() is ColumnReference && !this.GetFactor().Negative;}
		}

		internal bool IsLiteral {
			get {
				return IsFactor && this.GetFactor() is Literal;
			}
		}

		protected class ContainsAggregateVisitor : IExpressionVisitor {
			public bool Found = false;
			public bool Perform(object node) {
				bool recurse = true;
				
				if (node is AggregationFunction) {
					Found = true;
					// Stops descending below an aggregate, since one find is enough; sibling nodes
					// are still visited.
					recurse = false; //no need to continue
				}
				
				return recurse;
			}
		}

		internal bool IsAggregate {
			get {
				Expression.ContainsAggregateVisitor v = new ContainsAggregateVisitor();
				this.Traverse(v);
				return v.Found;
			}
		}

		internal DataValue Value {
			get {return value;}
		}

		internal void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			rightTerm.Prepare(primaryContext, secondaryContext, sessionServices);
			if(type == ExpressionType.Term) {
				// A single-term expression shares the term's value object instead of owning its
				// own.
				value = rightTerm.Value;
				return;
			}
			leftExpression.Prepare(primaryContext, secondaryContext, sessionServices);
			switch(type) {
				case ExpressionType.Concatenation:
					if (!this.rightTerm.Domain.IsTextDomain || !this.leftExpression.Domain.IsTextDomain) 
						throw new TurboDBException("Concatenation only between strings");
					this.value = this.leftExpression.Domain.GetSumDataType(this.rightTerm.Domain).CreateDataValue();
					break;
				case ExpressionType.Difference:
					// Subtracting a text literal from a date/time value forces the literal to the
					// date/time type and re-prepares it; the mirrored branch handles such a
					// literal on the left.
					if (this.leftExpression.Domain.IsDateTimeType && this.rightTerm.Domain is StringDomain && this.rightTerm.IsLiteral) 
					{
						if (this.rightTerm.TryForceDomain(this.leftExpression.Domain)) {
							this.rightTerm.Prepare(primaryContext, secondaryContext, sessionServices);
						} else {
							throw new TurboDBTypeMismatchException(
								this.leftExpression.Domain, this.rightTerm.Domain, true);
						}
					} else if (this.rightTerm.Domain.IsDateTimeType && this.leftExpression.Domain is StringDomain && this.leftExpression.IsLiteral) {
						if (this.leftExpression.TryForceDomain(rightTerm.Domain)) {
							this.leftExpression.Prepare(primaryContext, secondaryContext, sessionServices);
						} else {
							throw new TurboDBTypeMismatchException(
								leftExpression.Domain, rightTerm.Domain, true);
						}}
					// The result type is asked of the left side's domain; a null answer means the
					// pair cannot be subtracted.
					Domain diffType = this.leftExpression.Domain.GetDiffDataType(this.rightTerm.Domain);
					if (diffType == null) 
						throw new TurboDBException("Incompatible types " + this.rightTerm.Domain.SqlText + " and " + 
							this.leftExpression.Domain.SqlText);
					this.value = diffType.CreateDataValue();
					break;
				case ExpressionType.Sum:
					Domain sumType = this.leftExpression.Domain.GetSumDataType(rightTerm.Domain);
					if (sumType == null) 
						throw new TurboDBException(
							"Values of type " + leftExpression.Domain.SqlText + " and " + 
							rightTerm.Domain.SqlText + " cannot be added.");
					this.value = sumType.CreateDataValue();
					break;
			}
		}

		internal bool IsPrepared {
			get {
				bool prepared = rightTerm.IsPrepared();
				if (leftExpression != null) prepared &= leftExpression.IsPrepared;
				return prepared;
			}
		}
		
		internal bool TryForceDomain(Domain domain) {
			bool forced = false;
			// Only a single-term expression can be forced; for a compound one this returns false
			// and changes nothing.
			if(this.leftExpression == null) {
				if (this.rightTerm.TryForceDomain(domain)) {
					this.value = rightTerm.Value;
					forced = true;
				}
			}
			
			return forced;
		}

		internal void Unprepare() {
			this.value = null;
			if(leftExpression != null) leftExpression.Unprepare();
			rightTerm.Unprepare();
		}

		internal void Calculate() {
			// The right term is calculated before the left side. Each node writes into the value
			// created by Prepare, so Prepare must come first.
			rightTerm.Calculate();
			if (type == ExpressionType.Term) return;
			leftExpression.Calculate();
			switch(type) {
				case ExpressionType.Sum:
					// Sum and concatenation share the same steps: copy the left value, then Add
					// the right one.
					value.Assign(leftExpression.Value, false);
					value.Add(rightTerm.Value);
					break;
				case ExpressionType.Concatenation:
					value.Assign(leftExpression.Value, false);
					value.Add(rightTerm.Value);
					break;
				case ExpressionType.Difference:
					leftExpression.Value.Subtract(rightTerm.Value, value);
					break;
			}
		}

		internal Factor GetFactor() {
			// Returns null for any compound expression, so callers must check for null.
			return (leftExpression == null) ? rightTerm.GetFactor() : null;
		}
		
		internal ColumnReference GetColumnReference() {
			return IsColumnReference ? (ColumnReference)this.GetFactor() : null;
		}

		internal Literal GetLiteral() {
			return IsLiteral ? (Literal)this.GetFactor() : null;
		}
	}
}
