/*
 * Reports a parse failure in which some token other than the expected one was found. Both
 * constructors build a multi-line message from the command location (source line, row, column) and
 * the two tokens, store those values in fields, and pass null as the inner exception.
 */
using System;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// This exception indicates an unexpected token in a command
	/// </summary> 
	public class TurboDBUnexpectedTokenError : TurboDBSyntaxException  {

    #region Private stuff
    /// <summary>
    /// Copies of the location and token values; of these, only expectedToken has a property here.
    /// </summary>
    private string source; private int row; private int column; private string unexpectedToken; private string expectedToken; private string hint;
    #endregion

    public string ExpectedToken { get { return this.expectedToken; } }

    
    /// <summary>
    /// For token "FORM", expected "FROM", row 1, column 8, the message lines read "Unexpected token
    /// 'FORM' in", the source line, "Row 1, column 8" and "Expected was 'FROM'.", and hint stays
    /// null.
    /// </summary>
    internal TurboDBUnexpectedTokenError(SqlParser.CommandLocation location, string unexpectedToken, string expectedToken)
      : base(String.Format("Unexpected token '{0}' in\n{1}\nRow {2}, column {3}\nExpected was '{4}'.", 
      unexpectedToken, location.line, location.row, location.column, expectedToken), null ){

      this.source = location.line; this.row = location.row; this.column = location.column;
      this.unexpectedToken=unexpectedToken; this.expectedToken = expectedToken; this.hint=null;
    }
    /// <summary>
    /// Adds a final "Hint: ..." line; String.Format writes a null hint as empty text.
    /// </summary>
    internal TurboDBUnexpectedTokenError(SqlParser.CommandLocation location, string unexpectedToken, string expectedToken, string hint)
      : base(String.Format("Unexpected token '{0}' in\n{1}\nRow {2}, column {3}\nExpected was '{4}'.\nHint: {5}.",
      unexpectedToken, location.line, location.row, location.column, expectedToken, hint), null) {

      this.source = location.line; this.row = location.row; this.column = location.column;
      this.unexpectedToken = unexpectedToken; this.expectedToken = expectedToken; this.hint = hint;
    }



	}
}
