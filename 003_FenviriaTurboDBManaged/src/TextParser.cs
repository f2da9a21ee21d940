/*
 * Splits a string into words, where each word is a maximal run of letters and every other
 * character separates words. For example, "foo, bar2baz" yields "foo", "bar" and "baz". Setting
 * Text restarts the scan. GetNextWord then advances one word per call and leaves it in Word.
 */
using System;
using System.Text;

namespace Fenviria.TurboDBManaged {
	internal class TextParser {
		internal TextParser() {
		}


		internal string Text {
			set { 
				this.text = value;
				position = 0;
			}
		}


		internal string Word {
			get { return this.word.ToString(); }
		}


		internal bool GetNextWord() {
			bool result = false;
			// With no text set, the method returns false without touching Word.
			if (this.text != null) {
				bool found = FindNextLetter();
				// When no letter remains, Word keeps the previous word and the method returns
				// false.
				if (found) {
					ParseWord();
					result = true;
				}
				else
					result = false;
			}
			return result;
		}


		private bool FindNextLetter() {
			while (position < text.Length) {
				if (Char.IsLetter(text[position]))
					return true;
				++position;
			}
			return false;
		}


		private void ParseWord() {
			// The builder is emptied first so that each call holds only the current word.
			this.word.Length = 0;
			while (position < text.Length && Char.IsLetter(text[position]))
				word.Append(text[position++]);
		}


		private string text;
		private int position;
		private StringBuilder word = new StringBuilder();
	}
}
