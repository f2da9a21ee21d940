/*
 * Root of a boolean expression tree in which each node holds one AND chain (a BooleanTerm) and an
 * optional further SearchCondition joined to it by OR. The disjuncts therefore form a
 * right-leaning list. SqlText, Traverse, Prepare, IsPrepared and Unprepare all handle the term
 * first and then recurse into the OR tail. Evaluate uses LogicalValue and skips the tail once a
 * term is True. CreateConjunction ANDs a new factor onto a condition, either by changing it in
 * place or by wrapping an OR condition in parentheses.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Defines a boolean expression tree according to the BNF:
	/// &lt;search-condition&gt; ::= &lt;search-condition&gt; OR &lt;boolean-term&gt;
	/// </summary>
	internal class SearchCondition {

		#region construction

		/// <summary>
		/// Creates a new SearchCondition object containing a ScalarComparison object, 
		/// which compares leftExpression to rightExpression using the specified ComparisonOperator.
		/// </summary>
		/// <also>
		/// <related type="method" reftype="member">ScalarComparison.ScalarComparison</related>
		/// </also>
		public static SearchCondition CreateScalarComparison(bool negated, Expression leftExpression, ComparisonOperator comparisonOperator, Expression rightExpression) {
			// The single comparison becomes the only factor of the only term, with no OR tail.
			return new SearchCondition(new BooleanTerm(new ScalarComparison(negated, leftExpression, rightExpression, comparisonOperator), null), null);
		}


		/// <summary>
		/// Combines the search condition with the boolean factor by AND 
		/// and returns the resulting search condition.
		/// </summary>
		internal static SearchCondition CreateConjunction(SearchCondition searchCondition, BooleanFactor booleanFactor) {
			// A null condition makes the factor a condition of its own. When an OR tail exists,
			// ANDing at this level would bind only to the first disjunct, so the whole condition
			// is wrapped as a SearchConditionFactor: A OR B combined with F becomes F AND (A OR
			// B).
			if (searchCondition == null)
				return new SearchCondition(new BooleanTerm(booleanFactor, null), null);
			else if (searchCondition.InnerSearchCondition != null)
				return new SearchCondition(new BooleanTerm(booleanFactor, new BooleanTerm(new SearchConditionFactor(false, searchCondition), null)), null);
			else {
				// With no OR tail, the given object is changed and returned. A lone factor A gains
				// F as its second factor (A AND F), while a longer chain A AND B gets F in front
				// (F AND A AND B).
				if (searchCondition.BooleanTerm.Term == null)
					searchCondition.BooleanTerm.ReplaceTerm(new BooleanTerm(booleanFactor, null));
				else
					searchCondition.ReplaceTerm(new BooleanTerm(booleanFactor, searchCondition.BooleanTerm));
				return searchCondition;
			}
		}


		internal SearchCondition(BooleanTerm term, SearchCondition searchCondition) {
			this.term = term;
			this.searchCondition = searchCondition;
		}


		/// <summary>
		/// Deep copy: the term and the whole OR tail are cloned, so the copy shares no nodes with
		/// the source.
		/// </summary>
		internal SearchCondition(SearchCondition searchCondition) {
			this.term = searchCondition.term.Clone();
			if (searchCondition.searchCondition != null)
				this.searchCondition = searchCondition.searchCondition.Clone();
		}
		
		
		internal SearchCondition Clone() {
			return new SearchCondition(this);
		}

		#endregion

		internal void ReplaceTerm(BooleanTerm term) {
			this.term = term;
		}


		/// <summary>
		/// Creates a string that can be incorporated into an SQL command string.
		/// </summary>
		internal string SqlText {
			get {
				string sqlCommand = term.SqlText;
				if (searchCondition != null) {
					sqlCommand += " OR ";
					sqlCommand += searchCondition.SqlText;
				}
				return sqlCommand;
			}
		}


		internal BooleanTerm BooleanTerm {
			get { return term; }
		}


		internal SearchCondition InnerSearchCondition {
			get { return searchCondition; }
		}


		internal void Traverse(IExpressionVisitor visitor) {
			bool cont = visitor.Perform(this);
			if (cont) {
				term.Traverse(visitor);
				if (searchCondition != null) searchCondition.Traverse(visitor);
			}
		}


		internal LogicalValue Evaluate() {
            LogicalValue result = term.Evaluate();
			// When the term is True the tail is not evaluated; for False or Unknown the tail is
			// evaluated and merged with |=.
			if (result != LogicalValue.True && searchCondition != null)
                result |= searchCondition.Evaluate();
			return result;
		}


		internal void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			term.Prepare(primaryContext, secondaryContext, sessionServices);
			if (searchCondition != null) {
				searchCondition.Prepare(primaryContext, secondaryContext, sessionServices);
			}
		}


		internal bool IsPrepared {
			get {
				// True only when the term and every condition down the OR tail report prepared.
				bool result = term.IsPrepared;
				if (searchCondition != null)
					result &= searchCondition.IsPrepared;
				return result;
			}
		}
		
		
		internal void Unprepare() {
			term.Unprepare();
			if (searchCondition != null) searchCondition.Unprepare();
		}

		#region private fields
		
		private BooleanTerm term;
		private SearchCondition searchCondition;

		#endregion

	}
}
