/*
 * Represents one term of a full-text condition: a list of alternative atoms written with '/',
 * which may be marked as excluded with '-'. It supports only the row-set path through Evaluate.
 * FindNext and TestRecord throw NotSupportedException, so the cursor search in
 * FullTextSearchCondition can only use terms of other kinds.
 */
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
	internal class FulltextTerm : IFulltextExpressionNode, ICloneable {
		public IFulltextExpressionNode Clone() {
			FulltextTerm result = new FulltextTerm(this.isExcluded);
			// The clone gets its own list but shares the atom objects with the original.
			result.atoms = new List<IFulltextExpressionNode>(atoms);
			return result;
		}
		

		public FulltextTerm(bool isExcluded) {
			this.isExcluded = isExcluded;
		}

		internal void AddAtom(IFulltextExpressionNode atom) {
			this.atoms.Add(atom);
		}
		
		
		public string Text {
			get {
				// Rebuilds the query syntax. For example, an excluded term with atoms a and b
				// gives "-a/b". At least one atom must be present.
				string result = atoms[0].Text;
				if (isExcluded)
					result = "-" + result;
				for (int i = 1; i < atoms.Count; ++i)
					result += "/" + atoms[i].Text;
				return result;
			}
		}


		public bool FindNext() {
			throw new NotSupportedException();
		}


		public int CurrentRecordNo {
			get { return atoms[0].CurrentRecordNo; }
		}


		public bool TestRecord(int recNo) {
			throw new NotSupportedException();
		}


		public void Evaluate(FulltextIndex fulltextIndex, ref RowSet result) {
			// All atoms are evaluated in order into the same row set, which the caller passes in
			// cleared.
			foreach (IFulltextExpressionNode atom in atoms)
				atom.Evaluate(fulltextIndex, ref result);
			// Exclusion inverts the set after the last atom, so rows that were hit are dropped and
			// all others are kept.
			if (isExcluded)
				result.Invert();
		}
		
		
		

		object ICloneable.Clone() {
			return this.Clone();
		}

		
		private List<IFulltextExpressionNode> atoms = new List<IFulltextExpressionNode>();
		private bool isExcluded;
	}

}
