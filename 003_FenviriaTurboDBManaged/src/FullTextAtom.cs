/*
 * Represents a single search word or pattern in a parsed full-text condition. It can answer
 * queries in two ways. One way is a cursor that walks the records containing the word through the
 * assigned FulltextIndex, using FindNext and TestRecord. The other is Evaluate, which marks every
 * matching row of a RowSet at once.
 */
using Fenviria.TurboDBManaged;
using System;

namespace Fenviria.TurboDBManaged {
	internal class FullTextAtom : IFulltextExpressionNode, ICloneable {
		internal FullTextAtom(string pattern) {
			this.pattern = pattern;
		}


		public IFulltextExpressionNode Clone() {
			return new FullTextAtom(this.pattern);
		}


		internal FulltextIndex FullTextIndex {
			set { fullTextIndex = value; }
		}


		internal string Pattern {
			get { return pattern; }
		}


		internal int WordId {
			get { return this.wordId; }
		}


		public bool FindNext() {
			// The word id is looked up lazily while it is still 0. Only a positive id counts as a
			// found word. FullTextIndex must be set before this call.
			if (this.wordId == 0)
				this.wordId = fullTextIndex.FindWord(this.pattern);
			// The index advances recordNo by reference, so recordNo is the cursor position that
			// CurrentRecordNo reports.
			return (wordId > 0 && fullTextIndex.FindNext(wordId, ref recordNo));
		}


		public int CurrentRecordNo { get { return recordNo; } }


		public bool TestRecord(int recNo) {
			bool result = false;
			if (wordId == 0)
				this.wordId = fullTextIndex.FindWord(this.pattern);
			if (wordId > 0) {
				// This scan starts from record 0 with its own counter, so it leaves the FindNext
				// cursor unchanged. It walks the word's records until one equals recNo or the list
				// ends.
				int num = 0;
				while (fullTextIndex.FindNext(wordId, ref num)) {
					if (num == recNo) {
						result = true;
						break;
					}
				}
			}
			return result;
		}
		

		public string Text {
			get { return this.pattern; }
		}
		

		public void Evaluate(FulltextIndex fulltextIndex, ref RowSet result) {
			// This uses the index passed in, not the one set through FullTextIndex. The pattern
			// may contain the '*' and '?' characters the parser accepts.
			fulltextIndex.FindPattern(this.pattern, ref result);
		}
		
		


		object ICloneable.Clone() {
			return this.Clone();
		}


		private int wordId;
		private int recordNo;
		private FulltextIndex fullTextIndex;
		private string pattern = string.Empty;
	}
}
