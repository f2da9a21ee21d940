/*
 * Turns a full-text query string into a tree of FullTextAtom, FulltextTerm and
 * FullTextSearchCondition nodes by recursive descent. ReadNextToken always keeps the current token
 * one step ahead in token and tokenType. Words are runs of letters and the '*' and '?' characters,
 * '-' marks an excluded term, and '/' separates alternatives within a term. A search condition is
 * a term followed by further terms. For example, "red/blue -green" becomes a condition over a term
 * holding red and blue and an excluded term holding green.
 */
using System;
using System.Text;

namespace Fenviria.TurboDBManaged {
	internal class FullTextSearchConditionParser {
		internal FullTextSearchConditionParser() {
		}


		internal string Text {
			// Setting the text rewinds the scan to its start. Parse depends on this before reading
			// the first token.
			set { this.text = value; this.position = 0; }
		}


		internal string Token {
			get { return this.token.ToString(); }
		}


		internal bool IsWildCard(char c) {
			return (c == '*' || c == '?');
		}


		internal bool IsLetter(char c) {
			return Char.IsLetter(c);
		}


		internal bool IsOperator(char c) {
			return (c == '+' || c == '-' || c == ',' || c == '/');
		}


		internal IFulltextExpressionNode Parse(string text) {
			this.Text = text;
			ReadNextToken();
			// Input with no letters, wildcards or operators, including an empty string, yields an
			// atom with an empty pattern.
			if (tokenType == TokenType.None) {
				return new FullTextAtom("");
			}
			else
				return ParseSearchCondition();
		}


		private IFulltextExpressionNode ParseSearchCondition() {
			IFulltextExpressionNode atom, term;
			IFulltextExpressionNode result;
			
			// Only the first term is parsed without exclusion, so a leading '-' is not consumed
			// here and reaches ParseAtom.
			atom = ParseTerm(false);
			term = ParseTerm(true);
			// A single term is returned as is. Only two or more terms are wrapped in a condition.
			if (term == null)
				result = atom;
			else {
				result = new FullTextSearchCondition();
				((FullTextSearchCondition)result).AddTerm(atom);
				while (term != null) {
					((FullTextSearchCondition)result).AddTerm(term);
					// Every term after the first may carry '-'; later terms are parsed with
					// exclusion on.
					term = ParseTerm(true);
				}
			}
			return result;
		}


		private IFulltextExpressionNode ParseTerm(bool allowExclusion) {
			IFulltextExpressionNode atom;
			IFulltextExpressionNode term = null;
			IFulltextExpressionNode result;
			bool isExcluded = false;

			// A '-' is consumed only where exclusion is allowed. The term then wraps its atom in a
			// FulltextTerm even if there is no '/'.
			if (allowExclusion && tokenType == TokenType.OperatorMinus) {
				isExcluded = true;
				ReadNextToken();
			}
			atom = ParseAtom();
			if (isExcluded || tokenType == TokenType.OperatorSlash) {
				term = new FulltextTerm(isExcluded);
				((FulltextTerm)term).AddAtom(atom);
				result = term;
			}
			else
				result = atom;
			// Every further '/' adds an alternative atom to the same FulltextTerm. The term exists
			// here because a preceding '/' caused it to be created above.
			while (tokenType == TokenType.OperatorSlash) {
				ReadNextToken();
				atom = ParseAtom();
				((FulltextTerm)term).AddAtom(atom);
			}
			return result;
		}


		private IFulltextExpressionNode ParseAtom() {
			IFulltextExpressionNode result;

			// A null atom at the end of the input is what ends the term loop in
			// ParseSearchCondition.
			if (this.tokenType == TokenType.None)
				result = null;
			else if (this.tokenType == TokenType.Pattern) {
				result = new FullTextAtom(this.token.ToString());
				ReadNextToken();
			}
			else
				throw new TurboDBException("Word expected but '{0}' found.", null, token.ToString());
			return result;
		}


		private void ReadNextToken() {
			this.token.Length = 0;
			// Characters that are neither operators, wildcards nor letters act as separators and
			// are skipped. Digits are included, so "abc123" yields the word "abc".
			while (position < text.Length && !IsOperator(text[position]) && !IsWildCard(text[position]) && !IsLetter(text[position]))
				++position;
			if (position >= text.Length)
				this.tokenType = TokenType.None;
			else {
					if (IsOperator(text[position]))
						ReadOperator();
					else
						ReadWord();
				}
		}


		private void ReadOperator() {
			switch (text[position]) {
				case TokenPlus : tokenType = TokenType.OperatorPlus; break ;
				case TokenMinus : tokenType = TokenType.OperatorMinus; break ;
				case TokenComma : tokenType = TokenType.OperatorComma; break ;
				case TokenSlash : tokenType = TokenType.OperatorSlash; break ;
			}
			token.Append(text[position]);
			++position;
		}


		private void ReadWord() {
			this.tokenType = TokenType.Pattern;
			// A word continues while it sees letters or wildcards. For example, "data*base" is
			// read as one token.
			while (position < text.Length && (IsLetter(text[position]) || IsWildCard(text[position]))) {
				token.Append(text[position]);
				position++;
			}
		}



		private const char TokenPlus = '+';
		private const char TokenMinus = '-';
		private const char TokenComma = ',';
		private const char TokenSlash = '/';
		internal enum TokenType {None, Pattern, OperatorPlus, OperatorMinus, OperatorComma, OperatorSlash};
		
		private string text;
		private int position;
		private TokenType tokenType;
		private StringBuilder token = new StringBuilder();
	}
}
