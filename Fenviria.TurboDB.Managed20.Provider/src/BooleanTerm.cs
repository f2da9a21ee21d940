using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	// A Boolean term is either a SBF or an expression for conjunction:
	// <boolean-term> ::= <boolean-factor>
	//		| <boolean-term> AND <boolean-factor>
	//
	// Escript:
	// <boolean-term> ::= <boolean-factor> [Term]
	// ATTENTION! "[" and "]" belong to SQL syntax specification. 
	//
	// Remaining expressions:
	// expr ::= term | 
	//			expr OR term
	//			term AND factor
	//			factor
	// 
	// term	::= factor | 
	//			term AND factor
	//			factor
	//
	// ------------------------------
	// Create boolean literals:
	//

	internal class BooleanTerm {
		
		/// <summary>
		/// Builds a non-negated literal factor with no further AND term.
		/// </summary>
		internal static BooleanTerm CreateLiteral(bool value) {
			return new BooleanTerm(new BooleanLiteral(false, value), null);
		}


		internal BooleanTerm(BooleanFactor factor, BooleanTerm term) {
			this.factor = factor;
			this.term = term;
		}


		internal BooleanTerm(BooleanTerm source) {
			// Deep copy of the factor and of the rest of the AND chain.
			this.factor = source.factor.Clone();
			if (source.term != null) 
				this.term = source.term.Clone();
		}


		internal BooleanTerm Clone() {
			return new BooleanTerm(this);
		}


		internal void ReplaceFactor(BooleanFactor factor) {
			this.factor = factor;
		}


		internal void ReplaceTerm(BooleanTerm term) {
			this.term = term;
		}


		/// <summary>
		/// Creates a string that can be incorporated into an SQL command string.
		/// </summary>
		internal string SqlText {
			get {
				string sqlText = factor.SqlText;
				if (term != null) {
					sqlText += " AND ";
					sqlText += term.SqlText;
				}
				return sqlText;
			}
		}


		internal BooleanFactor Factor {
			get { return factor; }
		}


		internal BooleanTerm Term {
			get { return term; }
		}


		internal void Traverse(IExpressionVisitor visitor) {
			// Pre-order traversal
			if (visitor.Perform(this)) {
				factor.Traverse(visitor);
				if (term != null) term.Traverse(visitor);
			}
		}


		internal LogicalValue Evaluate() {
            LogicalValue result = factor.Evaluate();
            // Short-circuits once False is reached; Unknown still ANDs with the rest, because
            // Unknown AND False is False.
            if (result != LogicalValue.False && term != null) 
				result &= term.Evaluate();
			return result;
		}


		internal void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			factor.Prepare(primaryContext, secondaryContext, sessionServices);
			if (term != null) term.Prepare(primaryContext, secondaryContext, sessionServices);
		}


		internal bool IsPrepared {
			get {
				bool result = factor.IsPrepared;
				// The term is prepared only if every factor in the AND chain is prepared.
				if (term != null) result &= term.IsPrepared;
				return result;
			}
		}
		
		
		internal void Unprepare() {
			factor.Unprepare();
			if (term != null) term.Unprepare();
		}
		
		#region Private Fields
		
		private BooleanFactor factor;
		private BooleanTerm term;

		#endregion
	}
}
