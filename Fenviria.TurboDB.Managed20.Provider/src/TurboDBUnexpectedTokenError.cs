/*
 * Reports a token the SQL parser did not expect, as a TurboDBSyntaxException. Each constructor
 * formats the source line, row, column, found token, expected token and optional hint into the
 * message and keeps them in fields; only ExpectedToken is exposed.
 */
namespace Fenviria.TurboDBManaged {
	public class TurboDBUnexpectedTokenError : TurboDBSyntaxException {
		private string source;
		private int row;
		private int column;
		private string unexpectedToken;
		private string expectedToken;
		private string hint;

		public string ExpectedToken {
			get { return expectedToken; }
		}

		/// <summary>
		/// For example, found "FORM", expected "FROM", at row 1, column 10, gives a message ending
		/// "Row 1, column 10\nExpected was 'FROM'.".
		/// </summary>
		internal TurboDBUnexpectedTokenError(SqlParser.CommandLocation location, string unexpectedToken, string expectedToken)
			: base(string.Format("Unexpected token '{0}' in\n{1}\nRow {2}, column {3}\nExpected was '{4}'.", unexpectedToken, location.line, location.row, location.column, expectedToken), null) {
			this.source = location.line;
			this.row = location.row;
			this.column = location.column;
			this.unexpectedToken = unexpectedToken;
			this.expectedToken = expectedToken;
			this.hint = null;
		}

		/// <summary>
		/// Adds a final "Hint: ..." line to the message.
		/// </summary>
		internal TurboDBUnexpectedTokenError(SqlParser.CommandLocation location, string unexpectedToken, string expectedToken, string hint)
			: base(string.Format("Unexpected token '{0}' in\n{1}\nRow {2}, column {3}\nExpected was '{4}'.\nHint: {5}.", unexpectedToken, location.line, location.row, location.column, expectedToken, hint), null) {
			this.source = location.line;
			this.row = location.row;
			this.column = location.column;
			this.unexpectedToken = unexpectedToken;
			this.expectedToken = expectedToken;
			this.hint = hint;
		}
	}
}
