/*
 * Combines terms so that a record matches only if every term matches it. Terms can be evaluated in
 * two ways. FindNext walks the first term's cursor and checks every other term against each record
 * it reaches. Evaluate intersects the terms' whole row sets.
 */
using Fenviria.TurboDBManaged;
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
	internal class FullTextSearchCondition : IFulltextExpressionNode, ICloneable {
		internal FullTextSearchCondition() {
		}


		public IFulltextExpressionNode Clone() {
			FullTextSearchCondition result = new FullTextSearchCondition();
			// The new list shares the same term objects, so the terms' cursor state is shared with
			// the original.
			result.terms = new List<IFulltextExpressionNode>(terms);
			return result;
		}
		

		internal void AddTerm(IFulltextExpressionNode term) {
			this.terms.Add(term);
		}


		internal bool CheckFindNext() {
			bool result = true;
			for (int i = 0; i < this.terms.Count; ++i) {
				if (!this.terms[i].TestRecord(this.CurrentRecordNo)) {
					result = false;
					break;
				}
			}
			return result;
		}


		public string Text {
			get { throw new Exception("The method or operation is not implemented."); }
		}


		public bool FindNext() {
			bool isFound = false;
			if (terms.Count > 0) {
				bool exec = true;
				while (exec) {
					// The first term drives the search. Each record it yields is tested against
					// terms 1 onward, and the loop continues until all of them accept a record or
					// the first term is exhausted.
					isFound = terms[0].FindNext();
					if (isFound) {
						for (int i = 1; i < terms.Count; ++i) {
							if (!this.terms[i].TestRecord(terms[0].CurrentRecordNo)) {
								isFound = false;
								break;
							}
						}
						if (isFound)
							exec = false;
					}
					else
						exec = false;
				}
			}
			return isFound;
		}


		public int CurrentRecordNo { 
			get {
				// Reports the first term's cursor. With no terms it reports 0.
				if (terms.Count > 0)
					return terms[0].CurrentRecordNo;
				else
					return 0;
			}
		}
		

		public bool TestRecord(int recNo) {
			throw new NotSupportedException();
		}


		public void Evaluate(FulltextIndex fulltextIndex, ref RowSet result) {
			// The result starts with every row set, so intersecting it with each term keeps only
			// rows common to all terms. For example, terms hitting {1,3} and {3,4} leave {3}.
			result.Fill();
			RowSet rowSet = new RowSet(result.Length);
			foreach (IFulltextExpressionNode term in terms) {
				// The scratch set is cleared before each term, so every term is evaluated into an
				// empty set of the same length as the result.
				rowSet.Clear();
				term.Evaluate(fulltextIndex, ref rowSet);
				result.Intersect(rowSet);
				// Once the intersection is empty, no later term can add rows, so the loop stops.
				if (result.IsEmpty())
					break;
			}
		}
		
		
		


		object ICloneable.Clone() {
			return this.Clone();
		}

		
		private List<IFulltextExpressionNode> terms = new List<IFulltextExpressionNode>();
	}
}
