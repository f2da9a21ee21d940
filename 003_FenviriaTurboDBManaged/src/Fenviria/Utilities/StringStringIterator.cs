/*
 * Wraps a plain string as an IStringIterator; a null string reports length zero.
 */
namespace Fenviria.Utilities {
	class StringStringIterator : IStringIterator {
		private string value;

		public StringStringIterator(string value) {
			this.value = value;
		}

		public int Length {
			get {
				if (value == null) return 0;
				return value.Length;
			}
		}

		public char this[int index] {
			get { return value[index]; }
		}
	}
}
