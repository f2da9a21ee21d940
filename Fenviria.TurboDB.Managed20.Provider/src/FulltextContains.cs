/*
 * Represents a CONTAINS full-text predicate as one boolean factor in a search-condition tree,
 * holding the search expression and the name of the table it searches. Prepare first prepares the
 * search expression and then checks it. The expression must have a String or WideString base type
 * and must be constant, or a TurboDBException is raised. It is never evaluated row by row, because
 * Evaluate always throws. The search must therefore be dealt with outside row evaluation, with
 * CONTAINS ANDed to the other terms as the message says. Copying clones the search expression and
 * any full-text expression node.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Defines the CONTAINS boolean function for full-text searches.
	/// </summary>
	internal class FulltextContains : BooleanFactor {

		public FulltextContains(Expression fulltextSearchCondition, string tableName, bool negated)
			: base(negated) {
			this.fulltextSearchCondition = fulltextSearchCondition;
			this.tableName = tableName;
		}


		public FulltextContains(FulltextContains source) : base(source) {
			this.fulltextSearchCondition = source.fulltextSearchCondition.Clone();
			this.tableName = source.tableName;
			if (source.fulltextExpression != null)
				this.fulltextExpression = source.fulltextExpression.Clone();
		}


		#region [Public] {Properties}

		public Expression FulltextSearchCondition {
			get { return fulltextSearchCondition; }
		}

		internal IFulltextExpressionNode FulltextExpression {
			get { return fulltextExpression; }
		}

		#endregion

		#region [Public] {Methods}

		internal override string SqlText {
			get {
				// With a search condition whose SqlText is 'x' and table name T, this yields
				// CONTAINS('x' IN T.*).
				return string.Format("CONTAINS({0} IN {1}.*)", fulltextSearchCondition.SqlText, tableName);
			}
		}


		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			fulltextSearchCondition.Prepare(primaryContext, secondaryContext, sessionServices);
			// Both checks run after the condition is prepared; if either throws, isPrepared stays
			// false.
			if ((fulltextSearchCondition.Domain.BaseType != TurboDBType.String) && (fulltextSearchCondition.Domain.BaseType != TurboDBType.WideString))
				throw new TurboDBException("The full-text search-Condition '{0}' has the wrong type. It must be a string.", null, fulltextSearchCondition.SqlText);
			if (!fulltextSearchCondition.IsConstant)
				throw new TurboDBException("The full-text search-condition '{0}' is not allowed. It must be a string literal or a string parameter.", null, fulltextSearchCondition.SqlText);
			isPrepared = true;
		}


		internal override bool IsPrepared {
			get { return isPrepared; }
		}


		internal override void Unprepare() {
			isPrepared = false;
		}

		internal override LogicalValue Evaluate() {
			// This throws unconditionally, so any caller that evaluates the tree must not reach a
			// CONTAINS factor.
			throw new TurboDBException("CONTAINS must be ANDed with all other terms in the search-condition.");
		}


		internal override BooleanFactor Clone() {
			return new FulltextContains(this);
		}


		#endregion

		#region Private Fields

		private Expression fulltextSearchCondition;
		private string tableName;
		private IFulltextExpressionNode fulltextExpression;
		private bool isPrepared;
		
		#endregion

	}
}
