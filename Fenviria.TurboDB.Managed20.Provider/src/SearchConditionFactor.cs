/*
 * Wraps a nested SearchCondition as a single, optionally negated boolean factor, so a
 * parenthesised condition can sit inside an AND chain. SqlText appends the inner text in
 * parentheses to the base text. Prepare, IsPrepared and Unprepare delegate entirely to the inner
 * condition. Evaluate inverts the inner result when the factor is negated.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Contains a subordinate search condition as defined by the BNF:
	/// &lt;search condition&gt; := [NOT] '(' &lt;search condition&gt ')'
	/// </summary>
	internal class SearchConditionFactor : BooleanFactor {

		internal SearchConditionFactor(bool isNegated, SearchCondition searchCondition) 
			: base(isNegated) {
			this.searchCondition = searchCondition;
		}


		internal SearchConditionFactor(SearchConditionFactor source) : base(source) {
			this.searchCondition = source.searchCondition.Clone();
		}


		internal override BooleanFactor Clone() {
			return new SearchConditionFactor(this);
		}


		internal SearchCondition SearchCondition {
			get { return searchCondition; }
		}


		internal override string SqlText {
			get {
				string sqlText = base.SqlText;
				// The parentheses keep the inner ORs grouped inside an enclosing AND chain, so F
				// AND (A OR B) does not print as F AND A OR B.
				sqlText += "(" + searchCondition.SqlText + ")";
				return sqlText;
			}
		}


		/// <summary>
		/// The nested condition is visited only when the base visit returns true, and that same
		/// flag goes back to the caller.
		/// </summary>
		internal override bool Traverse(IExpressionVisitor visitor) {
			bool cont = base.Traverse(visitor);
			if (cont)
				searchCondition.Traverse(visitor);
			return cont;
		}


		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			searchCondition.Prepare(primaryContext, secondaryContext, sessionServices);
		}


		internal override bool IsPrepared {
			get { return searchCondition.IsPrepared; }
		}
		
		
		internal override void Unprepare() {
			searchCondition.Unprepare();
		}


		internal override LogicalValue Evaluate() {
			LogicalValue result = searchCondition.Evaluate();
			if (negated) result = LogicalValue.InvertLogicalValue(result);
			return result;
		}
		
		#region Private Fields
			
		private SearchCondition searchCondition;
			
		#endregion

	}
}
