/*
 * Turns SQL command text into trees of statement, search-condition, expression and
 * table-expression nodes by recursive descent. InitParsing stores the text and reads the first
 * token; from then on the lexer, ReadNextToken, keeps exactly one token of lookahead in
 * lastTokenType and lastTokenString, and lastFunctionInfo when an identifier names a known
 * routine. Every Parse method looks at that current token, consumes what it recognizes with
 * ReadNextToken or SkipToken, and returns with the token after its construct current. Conditions
 * descend from OR to AND to NOT and predicates, then to additive expressions, multiplicative terms
 * and factors; queries descend from UNION/EXCEPT to INTERSECT to SELECT blocks. Where a
 * parenthesis is ambiguous, a stack of saved lexer positions lets the parser try one reading and
 * rewind to try the other.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Holds mutable lexer state for the command currently being parsed, so one instance handles
	/// one command at a time and each Parse call depends on the token left current by the previous
	/// one.
	/// </summary>
	internal class SqlParser {

		/// <summary>
		/// The session serves two roles: the lexer asks it for user routines to classify
		/// identifiers, and every statement and table node built here receives it.
		/// </summary>
		internal SqlParser(LocalSession session) {
			this.session = session;
		}


		/// <summary>
		/// Must run before any Parse method, because the first token is only read here. Position
		/// restarts at 0; the backtracking stack is not cleared.
		/// </summary>
		internal void InitParsing(string commandText) {
			this.commandText = commandText;
			this.nextCharIdx = 0;
			ReadNextToken();
		}


		/// <summary>
		/// True only once the lexer has moved past the last character, since ReadNextToken yields
		/// TokenType.None solely at end of text and throws on an unrecognized character instead.
		/// </summary>
		internal bool IsEoI {
			get { return this.lastTokenType == TokenType.None; }
		}


		/// <summary>
		/// Additive level, left-associative: each loop pass wraps the result so far as the left
		/// operand, so "a - b + c" becomes Sum(Difference(a, b), c). String concatenation with ||
		/// shares this level, while * / % DIV bind tighter inside ParseTerm.
		/// </summary>
		internal Expression ParseExpression() {
			Expression result = new Expression(ParseTerm());
			while((lastTokenType == TokenType.Plus) || (lastTokenType == TokenType.Minus) || (lastTokenType == TokenType.Concat)) {
				ExpressionType type;
				switch(lastTokenType) {
				case TokenType.Minus:
					type = ExpressionType.Difference;
					break;
				case TokenType.Concat:
					type = ExpressionType.Concatenation;
					break;
				case TokenType.Plus:
				default:
					type = ExpressionType.Sum;
					break;
				}
				// The operator is consumed before the right operand is parsed, so ParseTerm starts
				// on the operand's first token.
				ReadNextToken();
				result = new Expression(result, type, ParseTerm());
			}
			return result;
		}


		/// <summary>
		/// Delegates to ParseExpression without any extra restriction in this code; comparisons
		/// call it for their operands.
		/// </summary>
		internal Expression ParseNonAggregateExpression() {
			Expression expr = ParseExpression();
			return expr;
		}


		/// <summary>
		/// OR is right-recursive: "a OR b OR c" yields SearchCondition(a, SearchCondition(b,
		/// SearchCondition(c, null))). Because ParseBooleanTerm swallows whole AND chains first,
		/// AND binds tighter than OR.
		/// </summary>
		internal SearchCondition ParseSearchCondition() {
			BooleanTerm term = ParseBooleanTerm();
			SearchCondition nextCondition = null;
			if (lastTokenType == TokenType.Or) {
				ReadNextToken();
				nextCondition = ParseSearchCondition();
			}
			return new SearchCondition(term, nextCondition);
		}


		/// <summary>
		/// Dispatches on the current token and returns null only when the text is exhausted, which
		/// lets callers loop until null. After any statement a single trailing semicolon is
		/// consumed.
		/// </summary>
		internal Statement ParseStatement(BlockStatement parentBlock) {
			Statement result = null;
			switch(lastTokenType) {
			case TokenType.Alter: {
				ReadNextToken();
				// The error names TABLE as expected even though CATALOG is accepted as well.
				if (lastTokenType == TokenType.Table) result = ParseAlterTableStatement();
				else if (lastTokenType == TokenType.Catalog) result = ParseAlterCatalogStatement();
				else throw CreateUnexpectedTokenError(TokenType.Table, null);
				break;
			}
			case TokenType.Begin:
				result = ParseBlock(parentBlock);
				break;
			case TokenType.Call:
				result = ParseCallStatement();
				break;
			case TokenType.Create: {
				ReadNextToken();
				// CREATE is consumed but the following keyword stays current: the table and
				// catalog parsers skip TABLE or CATALOG themselves, the index parser reads the
				// optional UNIQUE and INDEX/FULLTEXTINDEX, and the routine parser uses the keyword
				// to pick the routine kind.
				if (lastTokenType == TokenType.Table) result = ParseCreateTableStatement();
				else if (lastTokenType == TokenType.Unique
					  || lastTokenType == TokenType.Index
					  || lastTokenType == TokenType.FulltextIndex) result = ParseCreateIndexStatement();
				else if (lastTokenType == TokenType.Catalog) result = ParseCreateCatalogStatement();
				else if (lastTokenType == TokenType.Function
					  || lastTokenType == TokenType.Procedure
					  || lastTokenType == TokenType.Aggregate) result = ParseCreateRoutineStatement();
				else throw CreateUnexpectedTokenError(TokenType.Table, null);
				break;
			}
			case TokenType.Declare: {
				ReadNextToken();
				// The variable token's string holds the name without its ':' or '@' prefix,
				// because ReadNextToken strips the prefix.
				AssertTokenType(TokenType.Variable);
				string variableName = lastTokenString;
				ReadNextToken();
				result = new DeclareLocalVariableStatement(session, variableName, ParseDomain());
				break;
			}
			case TokenType.Delete:
				result = ParseDeleteStatement();
				break;
			case TokenType.Drop:
				result = ParseDropStatement();
				break;
			// IF condition THEN statement [ELSE statement] with no closing keyword; several
			// statements need a BEGIN...END block. The recursive call already eats the THEN
			// branch's semicolon, so "IF c THEN SET @a = 1; ELSE SET @a = 2" reaches ELSE
			// correctly.
			case TokenType.If:
				ReadNextToken();
				SearchCondition condition = ParseSearchCondition();
				SkipToken(TokenType.Then);
				Statement thenStatement = ParseStatement(parentBlock);
				Statement elseStatement;
				if (lastTokenType == TokenType.Else) {
					ReadNextToken();
					elseStatement = ParseStatement(parentBlock);
				} else {
					elseStatement = null;
				}
				result = new ConditionalStatement(session, condition, thenStatement, elseStatement);
				break;
			case TokenType.Insert:
				result = ParseInsertStatement();
				break;
			case TokenType.None:
				result = null;
				break;
			case TokenType.Rename:
				result = ParseRenameStatement();
				break;
			case TokenType.Return:
				ReadNextToken();
				result = new ReturnStatement(session, ParseExpression());
				break;
			case TokenType.Select:
				// SELECT stays current here; ParseTablePrimitive routes it to
				// ParseSelectExpression, whose first ReadNextToken consumes it.
				result = new Query(session, ParseQueryExpression());
				break;
			case TokenType.Set: {
				// SET @variable = expression, with the variable token checked before the equals
				// sign.
				ReadNextToken();
				AssertTokenType(TokenType.Variable);
				string variableName = lastTokenString;
				ReadNextToken();
				SkipToken(TokenType.Equal);
				result = new SetStatement(session, variableName, ParseExpression());
				break;
			}
			case TokenType.Update:
				// UPDATE is consumed here, so ParseUpdateStatement starts on the table name while
				// ParseUpdateIndexStatement starts on INDEX and consumes it itself.
				ReadNextToken();
				if (lastTokenType == TokenType.Index) result = ParseUpdateIndexStatement();
				else result = ParseUpdateStatement();
				break;
			case TokenType.While:
				// WHILE condition statement, with no keyword between; the body is one statement,
				// typically a BEGIN...END block.
				ReadNextToken();
				SearchCondition whileCondition = ParseSearchCondition();
				result = new WhileStatement(session, whileCondition, ParseStatement(parentBlock));
				break;
			default: {
				string hint = null;
				// A statement that opens with '(' gets an extra hint in the error message.
				if (lastTokenType == TokenType.LeftParenthesis) {
					hint = "The identifier before the opening parenthesis was not recognized as a routine name";
				}
				throw CreateUnexpectedTokenError("<statement>", hint);
			}
			}

			// Only one semicolon is eaten, so in "a;; b" the second one becomes the next
			// statement's first token and fails in the default case.
			if (lastTokenType == TokenType.Semicolon) SkipToken(TokenType.Semicolon);

			return result;
		}
		

		/// <summary>
		/// BEGIN statement... END. The new block is passed as the parent of every nested statement,
		/// so inner blocks chain to it.
		/// </summary>
		public BlockStatement ParseBlock(BlockStatement parentBlock) {
			BlockStatement result = new BlockStatement(session, parentBlock);
			SkipToken(TokenType.Begin);
			// The loop also stops at end of text so that SkipToken(End) reports the missing END as
			// an unexpected "<end of text>" rather than spinning.
			while(lastTokenType != TokenType.End && lastTokenType != TokenType.None)
				result.AddStatement(ParseStatement(result));
			SkipToken(TokenType.End);
			return result;
		}


		/// <summary>
		/// Call after the last expected statement to reject trailing tokens; it throws expecting
		/// "&lt;END OF COMMAND&gt;".
		/// </summary>
		public void AssertEndOfInput() {
			if (lastTokenType != TokenType.None)
				throw CreateUnexpectedTokenError(TokenType.None, null);
		}


		/// <summary>
		/// A snapshot covers the character position and the current token's type and text only;
		/// lastFunctionInfo is not part of it. Every SaveState must be matched by exactly one
		/// RestoreState or RemoveState so the stack stays balanced.
		/// </summary>
		private void SaveState() {
			storedStates.Push(new State(nextCharIdx, lastTokenType, lastTokenString));
		}


		/// <summary>
		/// Replaces the top snapshot with the current position; a prior SaveState is required,
		/// since RemoveState pops unconditionally.
		/// </summary>
		private void UpdateState() {
			RemoveState();
			SaveState();
		}


		/// <summary>
		/// Rewinds the lexer to the most recent snapshot and removes it, so parsing continues as if
		/// the tokens read since SaveState had never been consumed.
		/// </summary>
		private void RestoreState() {
			State restoredState = storedStates.Pop();
			this.nextCharIdx = restoredState.nextCharIdx;
			this.lastTokenType = restoredState.lastTokenType;
			this.lastTokenString = restoredState.lastTokenString;
		}


		private void RemoveState() {
			storedStates.Pop();
		}


		/// <summary>
		/// Always throws; code that calls it is written as if it might return, so statements after
		/// the call are reached only when no error was raised.
		/// </summary>
		private void Error(string description) {
			throw new TurboDBSyntaxException(description, null);
		}


		/// <summary>
		/// Locates the current token for the message by stepping back from nextCharIdx by the token
		/// text's length. For "DROP foo" with "foo" current, nextCharIdx is 8, the position is 8 -
		/// 3 = 5, and GetCommandLine reports row 1, column 6.
		/// </summary>
		private TurboDBException CreateUnexpectedTokenError(string expectedToken, string hint) {
			string lastTokenStr = this.lastTokenString;
			// Only the end-of-input token has empty text, so this is what gives "<end of text>" in
			// messages.
			if (this.lastTokenString.Length == 0) lastTokenStr = "<end of text>";		
			if (hint == null)
				return new TurboDBUnexpectedTokenError(GetCommandLine(nextCharIdx - lastTokenString.Length), lastTokenStr, expectedToken);
			else
				return new TurboDBUnexpectedTokenError(GetCommandLine(nextCharIdx - lastTokenString.Length), lastTokenStr, expectedToken, hint);
		}


		/// <summary>
		/// Turns the expected token type into upper-case display text, e.g. Table becomes "TABLE"
		/// and Identifier becomes "&lt;IDENTIFIER&gt;". A reserved word used as a name, as in
		/// "CREATE TABLE order", arrives as a keyword token, which is why the hint suggests
		/// brackets.
		/// </summary>
		private TurboDBException CreateUnexpectedTokenError(TokenType expectedToken, string hint) {
			if (hint == null && expectedToken == TokenType.Identifier && lastTokenString.Length > 1)
				hint = string.Format("An identifier was expected, but the string '{0}' was found. Perhaps you should enclose it in brackets []", lastTokenString);
			return CreateUnexpectedTokenError(GetTokenString(expectedToken).ToUpper(CultureInfo.InvariantCulture), hint);
		}


		/// <summary>
		/// Unlike unexpected-token errors, this message carries no row or column.
		/// </summary>
		private void UnexpectedCharError(char ch) {
			throw new TurboDBSyntaxException(string.Format("Unexpected char '{0}' in SQL command", ch), null);
		}


		/// <summary>
		/// Row and column are one-based; line holds the text of the row the error was found in.
		/// </summary>
		internal struct CommandLocation {
			internal int row;
			internal int column;
			internal string line;
		}


		/// <summary>
		/// Counts rows and columns up to the given index, then extracts that row's text. For
		/// "SELECT *\r\n  FROM" and position 12: eight characters push the column to 9, the CR
		/// starts row 2, the skip loop passes LF and the two spaces to index 12, so the result is
		/// row 2, column 1, line "FROM".
		/// </summary>
		private CommandLocation GetCommandLine(int position) {
			CommandLocation result = new CommandLocation();
			result.row = 1;
			result.column = 1;
			result.line = "";
			int startLineIdx = 0;
			int charIdx;
			// 1. get column and row of the offending token
			for (charIdx = 0; charIdx < position; ++charIdx) {
				if (commandText[charIdx] == '\r' || commandText[charIdx] == '\n') {
					result.row += 1;
					result.column = 1;
					++charIdx;
					// Line breaks, blank lines and leading indentation are skipped together, so
					// several consecutive line breaks add only one to the row, and indentation is
					// counted in neither the column nor the extracted line.
					for (; charIdx < commandText.Length && (commandText[charIdx] == '\r' || commandText[charIdx] == '\n' || commandText[charIdx] == '\t' || commandText[charIdx] == ' '); ++charIdx) ;
					startLineIdx = charIdx;
					// The loop's own step moves on to the line's first character, which is counted.
					--charIdx;
				} else {
					result.column += 1;
				}
			}
			// 2. get current line text
			int endLineIdx;
			// The extracted line runs from the first non-blank character of the row up to, not
			// including, the next CR or LF.
			for (endLineIdx = startLineIdx; endLineIdx < commandText.Length && commandText[endLineIdx] != '\r' && commandText[endLineIdx] != '\n'; ++endLineIdx) ;
			result.line = commandText.Substring(startLineIdx, endLineIdx - startLineIdx);
			return result;
		}


		/// <summary>
		/// Token classes get fixed placeholders; every other type is looked up in reservedWords,
		/// taking the first entry with that type. Because of table order, Double shows as "double"
		/// rather than "float", Char as "char", and WChar as "varwchar". A type missing from the
		/// table yields "".
		/// </summary>
		private string GetTokenString(TokenType type) {
			string result = "";
			switch (type) {
			case TokenType.None: result = "<end of command>"; break;
			case TokenType.Identifier: result = "<identifier>"; break;
			case TokenType.StringLit: result = "<string literal>"; break;
			case TokenType.IntegerLit: result = "<integer literal>"; break;
			case TokenType.FloatLit: result = "<float literal>"; break;
			case TokenType.TimeLit: result = "<time literal>"; break;
			case TokenType.DateLit: result = "<date literal>"; break;
			case TokenType.DateTimeLit: result = "<timestamp literal>"; break;
			case TokenType.FunctionCall: result = "<function name>"; break;
			case TokenType.ProcedureCall: result = "<procedure name>"; break;
			case TokenType.Variable: result = "<parameter/variable>"; break;
			case TokenType.Datatype: result = "<data type/domain>"; break;
			default:
				for (int reservedWordIdx = 0; reservedWordIdx < reservedWords.Length; ++reservedWordIdx) {
					if (reservedWords[reservedWordIdx].type == type) {
						result = reservedWords[reservedWordIdx].name;
						break;
					}
				}
				break;
			}
			return result;
		}


		/// <summary>
		/// Several names may map to one type, as "float" and "double" both do.
		/// </summary>
		struct ReservedWord {
			internal ReservedWord(string name, TokenType type) {
				this.name = name;
				this.type = type;
			}

			internal string name;
			internal TokenType type;
		}


		
		/// <summary>
		/// Yields lazily only entries whose type is at or after All in the enum order, so
		/// punctuation is excluded, and so are the words "div", "escape", "like", "not", "action"
		/// and "add", whose types come earlier.
		/// </summary>
		public IEnumerable<string> ReservedWords {
			get {
				foreach (ReservedWord res in this.reservedWords) {
					if (res.type >= TokenType.All)
						yield return res.name;
				}
			}
		}

		/// <summary>
		/// Order matters: the symbol branch of ReadNextToken takes the first entry that matches the
		/// text at the current position, so "&lt;&gt;" and "&lt;=" must stay before "&lt;", and
		/// "&gt;=" before "&gt;". Only "||" is listed, so a single '|' is an unexpected character.
		/// </summary>
		private ReservedWord[] reservedWords = new ReservedWord[] {
				new ReservedWord(",", TokenType.Comma),
				new ReservedWord(".", TokenType.Dot),
				new ReservedWord(";", TokenType.Semicolon),
				new ReservedWord("=", TokenType.Equal),
				new ReservedWord("<>", TokenType.Unequal),
				new ReservedWord("<=", TokenType.LessOrEqual),
				new ReservedWord("<", TokenType.Less),
				new ReservedWord(">=", TokenType.GreaterOrEqual),
				new ReservedWord(">", TokenType.Greater),
				new ReservedWord("+", TokenType.Plus),
				new ReservedWord("-", TokenType.Minus),
				new ReservedWord("*", TokenType.Star),
				new ReservedWord("/", TokenType.Slash),
				new ReservedWord("%", TokenType.Mod),
				new ReservedWord("||", TokenType.Concat),
				new ReservedWord("(", TokenType.LeftParenthesis),
				new ReservedWord(")", TokenType.RightParenthesis),

				new ReservedWord("action", TokenType.Action),
				new ReservedWord("add", TokenType.Add),
				new ReservedWord("aggregate", TokenType.Aggregate),
				new ReservedWord("all", TokenType.All),
				new ReservedWord("alter", TokenType.Alter),
				new ReservedWord("and", TokenType.And),
				new ReservedWord("any", TokenType.Any),
				new ReservedWord("as", TokenType.As),
				new ReservedWord("asc", TokenType.Asc),
				new ReservedWord("autoinc", TokenType.AutoInc),
				new ReservedWord("begin", TokenType.Begin),
				new ReservedWord("between", TokenType.Between),
				new ReservedWord("bigint", TokenType.BigInt),
				new ReservedWord("boolean", TokenType.Boolean),
				new ReservedWord("both", TokenType.Both),
				new ReservedWord("by", TokenType.By),
				new ReservedWord("byte", TokenType.Byte),
				new ReservedWord("call", TokenType.Call),
				new ReservedWord("cascade", TokenType.Cascade),
				new ReservedWord("case", TokenType.Case),
				new ReservedWord("cast", TokenType.Cast),
				new ReservedWord("catalog", TokenType.Catalog),
				new ReservedWord("char", TokenType.Char),
				new ReservedWord("check", TokenType.Check),
				new ReservedWord("column", TokenType.Column),
				new ReservedWord("constraint", TokenType.Constraint),
				new ReservedWord("contains", TokenType.Contains),
				new ReservedWord("corresponding", TokenType.Corresponding),
				new ReservedWord("create", TokenType.Create),
				new ReservedWord("cross", TokenType.Cross),
				new ReservedWord("currentrecordid", TokenType.CurrentRecordId),
				new ReservedWord("date", TokenType.Date),
				new ReservedWord("declare", TokenType.Declare),
				new ReservedWord("default", TokenType.Default),
				new ReservedWord("delete", TokenType.Delete),
				new ReservedWord("desc", TokenType.Desc),
				new ReservedWord("dictionary", TokenType.Dictionary),
				new ReservedWord("distinct", TokenType.Distinct),
				new ReservedWord("div", TokenType.Div),
				new ReservedWord("double", TokenType.Double),
				new ReservedWord("drop", TokenType.Drop),
				new ReservedWord("else", TokenType.Else),
				new ReservedWord("encryption", TokenType.Encryption),
				new ReservedWord("end", TokenType.End),
				new ReservedWord("enum", TokenType.Enum),
				new ReservedWord("escape", TokenType.Escape),
				new ReservedWord("except", TokenType.Except),
				new ReservedWord("exists", TokenType.Exists),
				new ReservedWord("external", TokenType.External),
				new ReservedWord("extract", TokenType.Extract),
				new ReservedWord("false", TokenType.False),
				new ReservedWord("for", TokenType.For),
				new ReservedWord("foreign", TokenType.Foreign),
				new ReservedWord("float", TokenType.Double),
				new ReservedWord("from", TokenType.From),
				new ReservedWord("fulltextindex", TokenType.FulltextIndex),
				new ReservedWord("function", TokenType.Function),
				new ReservedWord("group", TokenType.Group),
				new ReservedWord("guid", TokenType.Guid),
				new ReservedWord("having", TokenType.Having),
				new ReservedWord("if", TokenType.If),
				new ReservedWord("in", TokenType.In),
				new ReservedWord("inner", TokenType.Inner),
				new ReservedWord("index", TokenType.Index),
				new ReservedWord("insert", TokenType.Insert),
				new ReservedWord("integer", TokenType.Integer),
				new ReservedWord("intersect", TokenType.Intersect),
				new ReservedWord("into", TokenType.Into),
				new ReservedWord("is", TokenType.Is),
				new ReservedWord("join", TokenType.Join),
				new ReservedWord("key", TokenType.Key),
				new ReservedWord("leading", TokenType.Leading),
				new ReservedWord("left", TokenType.Left),
				new ReservedWord("level", TokenType.Level),
				new ReservedWord("link", TokenType.Link),
				new ReservedWord("like", TokenType.Like),
				new ReservedWord("longvarbinary", TokenType.LongVarBinary),
				new ReservedWord("longvarchar", TokenType.LongVarChar),
				new ReservedWord("longvarwchar", TokenType.LongVarWChar),
				new ReservedWord("modify", TokenType.Modify),
				new ReservedWord("name", TokenType.Name),
				new ReservedWord("no", TokenType.No),
				new ReservedWord("not", TokenType.Not),
				new ReservedWord("null", TokenType.Null),
				new ReservedWord("nullif", TokenType.NullIf),
				new ReservedWord("on", TokenType.On),
				new ReservedWord("or", TokenType.Or),
				new ReservedWord("order", TokenType.Order),
				new ReservedWord("outer", TokenType.Outer),
				new ReservedWord("password", TokenType.Password),
				new ReservedWord("precision", TokenType.Precision),
				new ReservedWord("primary", TokenType.Primary),
				new ReservedWord("procedure", TokenType.Procedure),
				new ReservedWord("references", TokenType.References),
				new ReservedWord("rename", TokenType.Rename),
				new ReservedWord("return", TokenType.Return),
				new ReservedWord("returns", TokenType.Returns),
				new ReservedWord("right", TokenType.Right),
				new ReservedWord("select", TokenType.Select),
				new ReservedWord("set", TokenType.Set),
				new ReservedWord("size", TokenType.Size),
				new ReservedWord("smallint", TokenType.SmallInt),
				new ReservedWord("some", TokenType.Some),
				new ReservedWord("table", TokenType.Table),
				new ReservedWord("then", TokenType.Then),
				new ReservedWord("timestamp", TokenType.TimeStamp),
				new ReservedWord("time", TokenType.Time),
				new ReservedWord("to", TokenType.To),
				new ReservedWord("top", TokenType.Top),
				new ReservedWord("trailing", TokenType.Trailing),
				new ReservedWord("true", TokenType.True),
				new ReservedWord("union", TokenType.Union),
				new ReservedWord("unique", TokenType.Unique),
				new ReservedWord("update", TokenType.Update),
				new ReservedWord("values", TokenType.Values),
				new ReservedWord("varchar", TokenType.Char),
				new ReservedWord("varwchar", TokenType.WChar),
				new ReservedWord("wchar", TokenType.WChar),
				new ReservedWord("when", TokenType.When),
				new ReservedWord("where", TokenType.Where),
				new ReservedWord("while", TokenType.While)
		};

		/// <summary>
		/// Backtracking snapshots pushed by SaveState; see ParseBooleanFactor, ParseSelectClause
		/// and ParseTableReference.
		/// </summary>
		Stack<State> storedStates = new Stack<State>();
		LocalSession session;
		FullTextSearchConditionParser fulltextParser = new FullTextSearchConditionParser();
		/// <summary>
		/// Shared buffer for identifier and quoted-string scanning, emptied at the start of each
		/// use.
		/// </summary>
		StringBuilder stringBuilder = new StringBuilder();
		string commandText;
		/// <summary>
		/// Index of the first character not yet consumed; after a token is read it points just past
		/// it.
		/// </summary>
		int nextCharIdx;
		/// <summary>
		/// Type of the current lookahead token; None means end of text.
		/// </summary>
		TokenType lastTokenType;
		/// <summary>
		/// Text of the current token: quoted forms without quotes, variables without prefix,
		/// symbols as spelled in reservedWords, and "" at end of text.
		/// </summary>
		string lastTokenString;
		/// <summary>
		/// Set when an identifier is checked against routines, and kept until the next such check,
		/// so it describes the current token only while that token is FunctionCall or
		/// ProcedureCall.
		/// </summary>
		RoutineInfo lastFunctionInfo;


		/// <summary>
		/// Snapshot stored on storedStates by SaveState and read back by RestoreState.
		/// </summary>
		private class State {
			public State(int nextCharIdx, TokenType lastTokenType, string lastTokenString) {
				this.nextCharIdx = nextCharIdx;
				this.lastTokenType = lastTokenType;
				this.lastTokenString = lastTokenString;
			}
			public int nextCharIdx;
			public TokenType lastTokenType;
			public string lastTokenString;
		}


		/// <summary>
		/// The first twelve members are token classes assigned by the lexer; the rest correspond to
		/// reservedWords entries. The relative order matters to ReservedWords, which compares
		/// against All.
		/// </summary>
		enum TokenType : int {
			None,
			Identifier,
			StringLit,
			IntegerLit,
			FloatLit,
			TimeLit,
			DateLit,
			DateTimeLit,
			FunctionCall,
			ProcedureCall,
			Variable,
			Datatype,

			//
			// Reserved words
			//

			// Operators
			Concat,
			Div,
			Equal,
			Escape,
			Unequal,
			Less,
			LessOrEqual,
			Like,
			Greater,
			GreaterOrEqual,
			Comma,
			Dot,
			LeftParenthesis,
			RightParenthesis,
			Minus,
			Mod,
			Not,
			Plus,
			Semicolon,
			Star,
			Slash,
			
			// referential action
			Action,
			
			// other keywords
			Add,
			All,
			Alter,
			Any,
			Aggregate,
			And,
			As,
			Asc,
			AutoInc,
			Begin,
			Between,
			BigInt,
			Boolean,
			Both,
			By,
			Byte,
			Call,
			Cascade,
			Case,
			Cast,
			Catalog,
			Char,
			Check,
			Column,
			Constraint,
			Contains,
			Corresponding,
			Create,
			Cross,
			CurrentRecordId,
			Date,
			Declare,
			Default,
			Delete,
			Desc,
			Dictionary,
			Distinct,
			Double,
			Drop,
			Else,
			Encryption,
			End,
			Enum,
			Except,
			Exists,
			External,
			Extract,
			False,
			For,
			Foreign,
			From,
			FulltextIndex,
			Function,
			Group,
			Guid,
			Having,
			If,
			In,
			Index,
			Inner,
			Insert,
			Integer,
			Intersect,
			Into,
			Is,
			Join,
			Key,
			Leading,
			Left,
			Level,
			Link,
			LongVarBinary,
			LongVarChar,
			LongVarWChar,
			Modify,
			Name,
			No,
			Null,
			NullIf,
			On,
			Or,
			Order,
			Outer,
			Password,
			Precision,
			Primary,
			Procedure,
			References,
			Rename,
			Return,
			Returns,
			Right,
			Set,
			Select,
			Size,
			SmallInt,
			Some,
			Table,
			Then,
			Time,
			TimeStamp,
			To,
			Top,
			Trailing,
			True,
			Unique,
			Union,
			Update,
			Values,
			WChar,
			When,
			Where,
			While
		}


		/// <summary>
		/// Exact, case-insensitive invariant-culture match against every entry, so "SELECT",
		/// "Select" and "select" give the same type. None means "not reserved" here, not end of
		/// text.
		/// </summary>
		private TokenType FindReservedWord(string s) {
			TokenType result = TokenType.None;
			for (int reservedWordIdx = 0; reservedWordIdx < reservedWords.Length; ++reservedWordIdx) {
				if (string.Compare(s, reservedWords[reservedWordIdx].name, StringComparison.InvariantCultureIgnoreCase) == 0) {
					result = reservedWords[reservedWordIdx].type;
					break;
				}
			}
			return result;
		}


		/// <summary>
		/// ASCII letters plus the German umlauts and ß. Digits are excluded so that a digit always
		/// starts a numeric or date/time literal; any other letter falls through to the symbol
		/// branch and raises an unexpected-character error.
		/// </summary>
		private bool IsFirstIdentChar(char c) {
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || "äöüßÄÖÜ".IndexOf(c) >= 0;
		}


		/// <summary>
		/// Digits and underscore are allowed only after the first character, so "_x" is rejected
		/// while "x_1" is one identifier.
		/// </summary>
		private bool IsIdentChar(char c) {
			return IsFirstIdentChar(c) || (c >= '0' && c <= '9') || "_".IndexOf(c) >= 0;
		}


		/// <summary>
		/// Only space, tab, CR and LF count; other Unicode spacing reaches the symbol branch and is
		/// reported as an unexpected character.
		/// </summary>
		private bool IsWhiteSpace(char c) {
			return " \t\r\n".IndexOf(c) >= 0;
		}


		/// <summary>
		/// Takes the character at nextCharIdx whatever it is, then every following identifier
		/// character; callers decide whether the first character is acceptable. After "@", "1x" is
		/// read as the name "1x".
		/// </summary>
		private void ReadNextIdentifier() {
			stringBuilder.Length = 0;
			stringBuilder.Append(commandText[nextCharIdx]);
			++nextCharIdx;
			while (nextCharIdx < commandText.Length && IsIdentChar(commandText[nextCharIdx])) {
				stringBuilder.Append(commandText[nextCharIdx]);
				++nextCharIdx;
			}
			lastTokenString = stringBuilder.ToString();
		}


		/// <summary>
		/// Reads a string delimited by ', " or [ ], leaving the text without delimiters in
		/// lastTokenString. A doubled closing delimiter stands for one literal delimiter: 'it''s'
		/// gives it's and [a]]b] gives a]b.
		/// </summary>
		private void ReadNextQuotedString() {
			stringBuilder.Length = 0;
			char quote;
			switch (commandText[nextCharIdx]) {
			case '"':
			case '\'':
				quote = commandText[nextCharIdx];
				break;
			case '[':
				quote = ']';
				break;
			default: // identifier quote
				quote = '"';
				break;
			}

			// Steps over the opening delimiter so it is not stored.
			++nextCharIdx;
			while (nextCharIdx < commandText.Length) {
				if (commandText[nextCharIdx] != quote) {
					stringBuilder.Append(commandText[nextCharIdx]);
				} else if (nextCharIdx + 1 < commandText.Length && commandText[nextCharIdx + 1] == quote) {
					stringBuilder.Append(commandText[nextCharIdx]);
					++nextCharIdx;
				} else {
					break;
				}
				++nextCharIdx;
			}
			
			// Leaving the loop without break means no closing delimiter was found. A delimiter
			// that is the very last character still breaks out with nextCharIdx below the length,
			// so it is not reported.
			if (nextCharIdx >= commandText.Length) {
				// Keeps the message short by quoting at most the first 20 characters of the
				// unterminated text.
				if (stringBuilder.Length > 20) 
					stringBuilder.Remove(20, stringBuilder.Length - 20);
				Error(string.Format("Closing quote '{0}' not found, unterminated string starting with '{1}'.", quote, stringBuilder.ToString()));
			}
			// Moves past the closing delimiter so the next token starts after it.
			nextCharIdx++;
			lastTokenString = stringBuilder.ToString();
		}


		/// <summary>
		/// Skips blanks and "--" comments, then classifies by the first character: letter for
		/// identifier, keyword or routine name; single quote for string literal; double quote or
		/// bracket for quoted identifier; ':' or '@' for variable; digit for numeric or date/time
		/// literal; anything else for a symbol from reservedWords.
		/// </summary>
		private void ReadNextToken() {
			while (nextCharIdx < commandText.Length && IsWhiteSpace(commandText[nextCharIdx])) ++nextCharIdx;      // eat white space
			// Handles consecutive comment lines. Any "--" starts a comment, even right after an
			// operand, so "x--1" is the identifier x followed by a comment, while a single '-'
			// remains the Minus token.
			while (nextCharIdx < commandText.Length && commandText[nextCharIdx] == '-' && nextCharIdx + 1 < commandText.Length && commandText[nextCharIdx + 1] == '-') {       // eat comment
				nextCharIdx += 2;
				while (nextCharIdx < commandText.Length && commandText[nextCharIdx] != '\n') ++nextCharIdx;   // to end of line
				while (nextCharIdx < commandText.Length && IsWhiteSpace(commandText[nextCharIdx])) ++nextCharIdx;      // eat white space
			}
			if (nextCharIdx >= commandText.Length) {
				this.lastTokenType = TokenType.None;
				this.lastTokenString = "";
				return;
			}
			// Keywords win over routine names. Standard aggregates and routines are searched
			// before user routines, and user routines only when the session has a main catalog. A
			// match becomes ProcedureCall or FunctionCall with lastFunctionInfo set.
			if (IsFirstIdentChar(commandText[nextCharIdx])) {
				ReadNextIdentifier();
				lastTokenType = FindReservedWord(lastTokenString);
				if (lastTokenType == TokenType.None) {
					lastFunctionInfo = StandardAggregate.Routines.FindRoutine(lastTokenString, null);
					if (lastFunctionInfo == null && session.MainCatalog != null)
						lastFunctionInfo = session.FindUserRoutine(lastTokenString, null);
					if (lastFunctionInfo != null) {
						if (lastFunctionInfo.IsProcedure)
							lastTokenType = TokenType.ProcedureCall;
						else
							lastTokenType = TokenType.FunctionCall;
					}
				}
				// A word that is neither keyword nor known routine is a plain identifier.
				if (lastTokenType == TokenType.None)
					lastTokenType = TokenType.Identifier;
			} else if (commandText[nextCharIdx] == '\''/*quote*/) {
				// Single quotes always give a string literal, and unlike quoted identifiers the
				// empty literal '' is allowed.
				ReadNextQuotedString();
				this.lastTokenType = TokenType.StringLit;
			} else if (commandText[nextCharIdx] == '\"' /*double quote*/) {
				// Double quotes give an identifier unless the main catalog holds a user routine of
				// that name; standard routines are not looked up here, and a found routine becomes
				// FunctionCall even when it is a procedure.
				ReadNextQuotedString();
				if (lastTokenString.Length == 0)
					Error("Identifier in brackets or quotes must not be empty.");
				if (session.MainCatalog == null) lastFunctionInfo = null;
				else lastFunctionInfo = session.MainCatalog.UserRoutines.FindRoutine(lastTokenString, null);
				if (lastFunctionInfo != null) {
					this.lastTokenType = TokenType.FunctionCall;
				} else {
					this.lastTokenType = TokenType.Identifier;
				}
			} else if (commandText[nextCharIdx] == '[') {
				// Brackets act exactly like double quotes, which is how a reserved word such as
				// [order] can be used as a name.
				ReadNextQuotedString();
				if (lastTokenString.Length == 0)
					Error("Identifier in brackets or quotes must not be empty.");
				if (session.MainCatalog == null) lastFunctionInfo = null;
				else lastFunctionInfo = session.MainCatalog.UserRoutines.FindRoutine(lastTokenString, null);
				if (lastFunctionInfo != null) {
					this.lastTokenType = TokenType.FunctionCall;
				} else {
					this.lastTokenType = TokenType.Identifier;
				}
			} else if (commandText[nextCharIdx] == ':' || commandText[nextCharIdx] == '@') {
				// The prefix is dropped; the name may be bracketed or quoted, so @[my var] yields
				// the variable name "my var".
				++nextCharIdx;
				if (nextCharIdx < commandText.Length && (commandText[nextCharIdx] == '[' || commandText[nextCharIdx] == '\"')) {
					ReadNextQuotedString();
				} else {
					ReadNextIdentifier();
				}
				// ReadNextIdentifier always takes at least one character, so only quoted forms
				// such as @[] can arrive here empty.
				if (lastTokenString.Length == 0)
					Error("Colon ':' or at sign '@' indicate an SQL variable or parameter and must be followed by the variable/parameter name.");
				this.lastTokenType = TokenType.Variable;
            } else if ("0123456789".IndexOf(commandText[nextCharIdx]) >= 0) {
				lastTokenString = new string(commandText[nextCharIdx], 1);
				++nextCharIdx;
				// read integer or date/time literal. embedded dots, colons and underscore are allowed and belong to the literal
				while (nextCharIdx < commandText.Length && "0123456789.:_".IndexOf(commandText[nextCharIdx]) >= 0) {
					lastTokenString += commandText[nextCharIdx];
					++nextCharIdx;
				}
				// include exponential number format if present
				if (nextCharIdx<commandText.Length && (commandText[nextCharIdx]=='E' || commandText[nextCharIdx]=='e')) {
					// The exponent sign is optional, so both "1e-3" and "1E3" are read as one
					// token.
					lastTokenString+=commandText[nextCharIdx];
					++nextCharIdx;
					if (nextCharIdx<commandText.Length && (commandText[nextCharIdx]=='+' || commandText[nextCharIdx]=='-')) {
						lastTokenString+=commandText[nextCharIdx];
						++nextCharIdx;
					}
					while (nextCharIdx<commandText.Length && "0123456789".IndexOf(commandText[nextCharIdx])>= 0) {
						lastTokenString+=commandText[nextCharIdx];
						++nextCharIdx;
					}
				}
				// determine data type
				int nDots = 0;
				int nColons = 0;
				int nUnderscores = 0;
				// Counts over the whole token, exponent included, before choosing the literal
				// type.
				for (int charIdx = 0; charIdx < lastTokenString.Length; ++charIdx) {
					if (lastTokenString[charIdx] == '.') ++nDots;
					else if (lastTokenString[charIdx] == ':') ++nColons;
					else if (lastTokenString[charIdx] == '_') ++nUnderscores;
				}
				if (nColons > 0) {                                                       // Time/TimeStamp literal = 999[:999:999[ PM]]
					if (nUnderscores > 0)                                                  // TimeStamp literal = 2001-06-09_9:54:11
						this.lastTokenType = TokenType.DateTimeLit;
					else                                                                 // Time literal = 9:54:11
						this.lastTokenType = TokenType.TimeLit;
				} else if (nDots > 1)                                                    // Date literal
					this.lastTokenType = TokenType.DateLit;
				else if (nDots == 1 || lastTokenString.IndexOfAny(new char[] { 'E', 'e' }) >= 0) // Float literal
					this.lastTokenType = TokenType.FloatLit;
				else                                                                     // integer literal
					this.lastTokenType = TokenType.IntegerLit;
			} else {
				// First entry of reservedWords whose whole name matches the text here,
				// case-insensitively. "<=" is therefore one token, and a character that begins no
				// entry, such as '!', ends in UnexpectedCharError.
				this.lastTokenType = TokenType.None;
				for (int reservedWordIdx = 0; reservedWordIdx < this.reservedWords.Length; ++reservedWordIdx) {
					if (string.Compare(reservedWords[reservedWordIdx].name, 0, commandText, nextCharIdx, reservedWords[reservedWordIdx].name.Length, StringComparison.InvariantCultureIgnoreCase) == 0) {
						lastTokenString = reservedWords[reservedWordIdx].name;
						this.lastTokenType = reservedWords[reservedWordIdx].type;
						this.nextCharIdx += lastTokenString.Length;
						break;
					}
				}
				if (this.lastTokenType == TokenType.None) {
					UnexpectedCharError(commandText[nextCharIdx]);
				}
			}
		}


		/// <summary>
		/// Checks the current token without consuming it; use SkipToken to check and advance in one
		/// step.
		/// </summary>
		private void AssertTokenType(TokenType tokenType) {
			if (this.lastTokenType != tokenType)
				throw CreateUnexpectedTokenError(tokenType, null);
		}


		/// <summary>
		/// Same check, with a caller-supplied hint added to the error message.
		/// </summary>
		private void AssertTokenType(TokenType tokenType, string hint) {
			if (this.lastTokenType != tokenType)
				throw CreateUnexpectedTokenError(tokenType, hint);
		}


		/// <summary>
		/// Parses one predicate: the left operand, then an operator. NOT may appear before the
		/// operator and again after IS; each occurrence flips negated, which may already be true
		/// from a NOT in front of the predicate, so "NOT x NOT LIKE y" ends with negated false.
		/// </summary>
		private Comparison ParseComparison(bool negated) {
			Comparison result;
			Expression leftExpr = ParseNonAggregateExpression();
			// Because this check comes before the operator switch, NOT is accepted before any
			// operator, e.g. "x NOT IN (1, 2)" or "x NOT BETWEEN 1 AND 5".
			if (lastTokenType == TokenType.Not) { negated = !negated; ReadNextToken(); }
			ComparisonOperator comparison;
			switch(lastTokenType) {
			// IS [NOT] NULL; the comparison has no right operand.
			case TokenType.Is:
				ReadNextToken();
				if (lastTokenType == TokenType.Not) { negated = !negated; ReadNextToken(); }
				comparison = ComparisonOperator.IsNull;
				SkipToken(TokenType.Null);
				result = new ScalarComparison(negated, leftExpr, null, comparison);
				break;
			case TokenType.Equal:
			case TokenType.Unequal:
			case TokenType.Less:
			case TokenType.LessOrEqual:
			case TokenType.Greater:
			case TokenType.GreaterOrEqual: {
				switch (lastTokenType) {
				case TokenType.Equal: comparison = ComparisonOperator.Equal; break;
				case TokenType.Unequal: comparison = ComparisonOperator.Unequal; break;
				case TokenType.Less: comparison = ComparisonOperator.Less; break;
				case TokenType.LessOrEqual: comparison = ComparisonOperator.LessOrEqual; break;
				case TokenType.Greater: comparison = ComparisonOperator.Greater; break;
				case TokenType.GreaterOrEqual: comparison = ComparisonOperator.GreaterOrEqual; break;
				default: comparison = ComparisonOperator.Equal; break;
				}
				ReadNextToken();
				// Quantified subquery comparison such as "x > ALL (SELECT ...)"; SOME is treated
				// as a synonym of ANY.
				if (lastTokenType == TokenType.All || lastTokenType == TokenType.Some || lastTokenType == TokenType.Any) {
					Quantifier quantifier;
					switch (lastTokenType) {
					case TokenType.All: quantifier = Quantifier.All; break;
					case TokenType.Any: quantifier = Quantifier.Any; break;
					case TokenType.Some: quantifier = Quantifier.Any; break;
					default: quantifier = Quantifier.None; break;
					}
					ReadNextToken();
					SkipToken(TokenType.LeftParenthesis);
					result = new SubselectComparison(negated, leftExpr, comparison, quantifier, ParseSelectExpression());
					SkipToken(TokenType.RightParenthesis);
				} else {
					// Without a quantifier the right side is an ordinary expression.
					result = new ScalarComparison(negated, leftExpr, ParseNonAggregateExpression(), comparison);
				}
			} break;
			// The pattern can be any expression; the optional ESCAPE clause must be a string
			// literal of exactly one character, e.g. ESCAPE '\'.
			case TokenType.Like: {
				comparison = ComparisonOperator.Like;
				ReadNextToken();
				result = new LikeComparison(negated, leftExpr, ParseNonAggregateExpression());
				if (lastTokenType == TokenType.Escape) {
					this.ReadNextToken();
					AssertTokenType(TokenType.StringLit);
					if (lastTokenString.Length != 1) throw new TurboDBSyntaxException("Escape sequence must have exactly one char", null);
					((LikeComparison)result).SetEscapeChar(lastTokenString[0]);
					ReadNextToken();
				}
			} break;
			// IN takes either a subquery, chosen when SELECT follows the parenthesis, or a list of
			// one or more expressions; "x IN ()" fails because ParseFactor rejects the ')'.
			case TokenType.In: {
				comparison = ComparisonOperator.In;
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				if (lastTokenType == TokenType.Select) {
					result = new SubselectComparison(negated, leftExpr, comparison, Quantifier.None, ParseSelectExpression());
				} else {
					result = new SetComparison(negated, leftExpr);
					while (true) {
						((SetComparison)result).AddSetExpression(ParseNonAggregateExpression());
						if (lastTokenType != TokenType.Comma) break;
						ReadNextToken();
					}
				}
				SkipToken(TokenType.RightParenthesis);
			} break;
			// The AND between the bounds is consumed here, before ParseBooleanTerm can see it, so
			// "x BETWEEN 1 AND 2 AND y = 3" groups the second AND as a logical one.
			case TokenType.Between: {
				comparison = ComparisonOperator.Between;
				ReadNextToken();
				Expression beginExpr = ParseNonAggregateExpression();
				SkipToken(TokenType.And);
				result = new BetweenComparison(negated, leftExpr, beginExpr, ParseNonAggregateExpression());
			} break;
			// No operator after the left operand: the error names "=" as expected.
			default:
				throw CreateUnexpectedTokenError(TokenType.Equal, null);
			}
			return result;
		}


		/// <summary>
		/// Entered with the function name current. Parentheses are optional; without them no
		/// arguments are added and MinArgs is not checked. With MaxArgs 2, "f(a, b, c)" fails at
		/// the second comma because the limit is checked before each further argument.
		/// </summary>
		private ScalarFunction ParseScalarFunction(RoutineInfo functionInfo, bool isMinus) {
			ScalarFunction result = functionInfo.CreateFunction();
			ReadNextToken();
			if (lastTokenType == TokenType.LeftParenthesis) {
				// A function taking no parameters may not be followed by a parenthesis at all, so
				// "f()" is rejected here.
				if (result.MaxArgs <= 0) throw new TurboDBException("Function '{0}' has no parameters.", null, functionInfo.name);
				ReadNextToken();
				int nArgs = 0;
				while (true) {
					result.AddArgument(ParseExpression());
					++nArgs;
					if (lastTokenType != TokenType.Comma) break;
					if (nArgs >= result.MaxArgs) throw new TurboDBException("Function '{0}' accepts up to {1} parameters but more are given.", null, functionInfo.name, result.MaxArgs);
					SkipToken(TokenType.Comma);
				}
				if (nArgs < result.MinArgs) throw new TurboDBException("Not enough arguments for function");
				SkipToken(TokenType.RightParenthesis);
			}
			result.SetNegative(isMinus);
			return result;
		}


		/// <summary>
		/// The standard way to require and consume a keyword or symbol: throws if the current token
		/// differs, otherwise advances.
		/// </summary>
		private void SkipToken(TokenType tokenType) {
			AssertTokenType(tokenType);
			ReadNextToken();
		}


		private void SkipToken(TokenType tokenType, string hint) {
			AssertTokenType(tokenType, hint);
			ReadNextToken();
		}


		/// <summary>
		/// Handles an optional leading NOT, then a parenthesized condition, EXISTS, CONTAINS or a
		/// plain predicate. A '(' may open a nested condition like "(a = 1 OR b = 2)" or an
		/// expression like "(a + 1) &gt; 2", so the condition is tried first from a saved position.
		/// </summary>
		private BooleanFactor ParseBooleanFactor() {
			BooleanFactor result;
			bool negated = false;
			if (lastTokenType == TokenType.Not) {
				negated = true;
				ReadNextToken();
			}
			switch (lastTokenType) {
			case TokenType.LeftParenthesis:
				SaveState();
				ReadNextToken();
				try {
					result = new SearchConditionFactor(negated, ParseSearchCondition());
					SkipToken(TokenType.RightParenthesis);
					RemoveState();
				} catch (TurboDBSyntaxException) {
					RestoreState();
					result = ParseComparison(negated);
				}
				break;
			case TokenType.Exists:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				result = new SubselectComparison(negated, null, ComparisonOperator.Exists, Quantifier.None, ParseSelectExpression());
				SkipToken(TokenType.RightParenthesis);
				break;
			// Full-text form CONTAINS(expression IN table.*); only the table name is taken from
			// the reference.
			case TokenType.Contains:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				Expression expression = ParseExpression();
				SkipToken(TokenType.In);
				AssertTokenType(TokenType.Identifier);
				string tableName = lastTokenString;
				//Parsing "tableName" here as expression would break files in table without records, because the containing function were evaluated already.
				ReadNextToken();
				SkipToken(TokenType.Dot);
				SkipToken(TokenType.Star);
				SkipToken(TokenType.RightParenthesis);
				result = new FulltextContains(expression, tableName, negated);
				break;
			default:
				result = ParseComparison(negated);
				break;
			}
			return result;
		}


		/// <summary>
		/// Two CASE forms. In the simple form each WHEN value becomes an equality test against the
		/// base, so "CASE x WHEN 1 THEN 'a' ELSE 'b' END" gives branches (x = 1, 'a') and (null,
		/// 'b'); the same base expression object is used in every test.
		/// </summary>
		private CaseFactor ParseCaseFactor(bool isNegative) {
			CaseFactor result = new CaseFactor(isNegative);
			if (lastTokenType == TokenType.When) { // case [<branch> [branch [...]]] else <expr> end
				while (lastTokenType == TokenType.When) {
					ReadNextToken();
					SearchCondition condition = ParseSearchCondition();
					SkipToken(TokenType.Then);
					result.AddBranch(condition, ParseExpression());
				}
			} else { // case <expr> [<when> <expr> <then> <expr> [<branch...>]] else <expr> end
				Expression baseExpr = ParseExpression();
				while (lastTokenType == TokenType.When) {
					ReadNextToken();
					Expression exampleExpr = ParseExpression();
					SkipToken(TokenType.Then);
					result.AddBranch(
						SearchCondition.CreateScalarComparison(false, baseExpr, ComparisonOperator.Equal, exampleExpr),
						ParseExpression()
						);
				}
			}
			// else term
			if (lastTokenType == TokenType.Else) {
				// The ELSE value is stored as a branch with a null condition.
				ReadNextToken();
				result.AddBranch(null, ParseExpression());
			}
			SkipToken(TokenType.End);
			return result;
		}


		/// <summary>
		/// Column name followed either by AUTOINC with an optional ('seed') or by a domain and an
		/// optional DEFAULT expression or AS expression; DEFAULT passes isDefault true and AS
		/// passes false.
		/// </summary>
		private ColumnDefinition ParseColumnDefinition() {
			AssertTokenType(TokenType.Identifier);
			ColumnDefinition result;
			string name = lastTokenString;
			ReadNextToken();
			switch (lastTokenType) {
			case TokenType.AutoInc:
				ReadNextToken();
				string seed;
				if (lastTokenType == TokenType.LeftParenthesis) {
					ReadNextToken();
					AssertTokenType(TokenType.StringLit);
					seed = lastTokenString;
					ReadNextToken();
					SkipToken(TokenType.RightParenthesis);
				} else {
					seed = null;
				}
				// NULL or NOT NULL is consumed so the column list keeps parsing, but its result is
				// discarded.
				ParseNullable(); // ignored for AUTOINC domains
				result = new AutoIncColumnDefinition(name, ColumnOptions.None, seed);
				break;
			default:
				Domain domain = ParseDomain();
				result = ColumnDefinition.CreateColumnDefinition(name, domain);
				if (lastTokenType == TokenType.Default || lastTokenType == TokenType.As) {
					bool isDefault = (lastTokenType == TokenType.Default);
					ReadNextToken();
					result.SetExpression(ParseExpression(), isDefault);
				}

				break;
			}
			return result;
		}


		/// <summary>
		/// Maps a type keyword to a Domain, consuming its size or precision and a trailing NULL or
		/// NOT NULL. The lexer never produces TokenType.Datatype, so the default case always throws
		/// an error naming "&lt;DATA TYPE/DOMAIN&gt;".
		/// </summary>
		private Domain ParseDomain() {
			Domain result;
			TurboDBType columnType;
			bool nullable = true;
			int numDigits;
			switch (lastTokenType) {
			// CHAR and VARCHAR map to String, WCHAR and VARWCHAR to WideString; the length is
			// required, so VARCHAR(40) gives a StringDomain of length 40.
			case TokenType.Char:
			case TokenType.WChar:
				if (lastTokenType == TokenType.Char) columnType = TurboDBType.String;
				else columnType = TurboDBType.WideString;
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				AssertTokenType(TokenType.IntegerLit);
				numDigits = System.Convert.ToInt32(lastTokenString);
				ReadNextToken();
				SkipToken(TokenType.RightParenthesis);
				nullable = ParseNullable();
				result = new StringDomain(columnType, nullable, numDigits);
				break;
			case TokenType.Boolean:
			case TokenType.BigInt:
			case TokenType.Byte:
			case TokenType.Date:
			case TokenType.Guid:
			case TokenType.Integer:
			case TokenType.SmallInt:
				switch (lastTokenType) {
				case TokenType.Boolean: columnType = TurboDBType.Boolean; break;
				case TokenType.Byte: columnType = TurboDBType.Byte; break;
				case TokenType.SmallInt: columnType = TurboDBType.SmallInt; break;
				case TokenType.Integer: columnType = TurboDBType.Integer; break;
				case TokenType.BigInt: columnType = TurboDBType.LargeInt; break;
				case TokenType.Date: columnType = TurboDBType.Date; break;
				case TokenType.TimeStamp: columnType = TurboDBType.DateTime; break;
				case TokenType.Guid: columnType = TurboDBType.Guid; break;
				default: columnType = TurboDBType.AutoInc; break;
				}
				ReadNextToken();
				nullable = ParseNullable();
				result = Domain.Domains.GetDomain(columnType, nullable);
				break;
			// DOUBLE, DOUBLE PRECISION and FLOAT all arrive as TokenType.Double; an optional (n)
			// gives the digit count, otherwise 2 is used.
			case TokenType.Double:
				// DOUBLE | DOUBLE PRECISION (>= &255)| DOUBLE PRECISION(<=255)
				ReadNextToken();
				if (lastTokenType == TokenType.Precision) ReadNextToken();
				if (lastTokenType == TokenType.LeftParenthesis) {
					SkipToken(TokenType.LeftParenthesis);
					numDigits = System.Convert.ToInt32(lastTokenString);
					ReadNextToken();
					SkipToken(TokenType.RightParenthesis);
				} else {
					numDigits = 2;
				}
				nullable = ParseNullable();
				result = Domain.Domains.GetDecimalDomain((byte)numDigits, nullable);
				break;
			// ENUM(a, b, c): each value must be an identifier and commas separate them; the values
			// are joined with commas and split again, giving ["a", "b", "c"]. The do-loop needs at
			// least one value.
			case TokenType.Enum:
				columnType = TurboDBType.Enum;
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				StringBuilder valueList = new StringBuilder("");
				do {
					if (valueList.Length > 0) {
						SkipToken(TokenType.Comma);
						valueList.Append(',');
					}
					AssertTokenType(TokenType.Identifier);
					valueList.Append(lastTokenString);
					ReadNextToken();
				} while (lastTokenType != TokenType.RightParenthesis);
				ReadNextToken();
				nullable = ParseNullable();
				result = Domain.Domains.GetEnumDomain(valueList.ToString().Split(','), nullable);
				break;
			// LINK(table) records the linked table's name in the domain.
			case TokenType.Link:
				columnType = TurboDBType.Link;
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				AssertTokenType(TokenType.Identifier);
				string linkedTable = lastTokenString;
				ReadNextToken();
				SkipToken(TokenType.RightParenthesis);
				nullable = ParseNullable();
				result = Domain.Domains.GetLinkDomain(TurboDBType.Link, linkedTable, nullable);
				break;
			// LONGVARCHAR, LONGVARWCHAR and LONGVARBINARY take no size and map to memo, wide memo
			// and blob domains.
			case TokenType.LongVarChar:
				columnType = TurboDBType.Memo;
				ReadNextToken();
				nullable = ParseNullable();
				result = Domain.Domains.GetDomain(columnType, nullable);
				break;
			case TokenType.LongVarWChar:
				columnType = TurboDBType.WideMemo;
				ReadNextToken();
				nullable = ParseNullable();
				result = Domain.Domains.GetDomain(columnType, nullable);
				break;
			case TokenType.LongVarBinary:
				columnType = TurboDBType.Blob;
				ReadNextToken();
				nullable = ParseNullable();
				result = Domain.Domains.GetDomain(columnType, nullable);
				break;
			// TIME and TIMESTAMP take an optional (n) digit count, passed on as the domain's
			// precision.
			case TokenType.Time:
			case TokenType.TimeStamp:
				columnType = (lastTokenType == TokenType.TimeStamp) ? TurboDBType.DateTime : TurboDBType.Time;
				ReadNextToken();
				if (lastTokenType == TokenType.LeftParenthesis) {
					SkipToken(TokenType.LeftParenthesis);
					numDigits = System.Convert.ToInt32(lastTokenString);
					ReadNextToken();
					SkipToken(TokenType.RightParenthesis);
				} else {
					numDigits = 3; // Default is millisecond
				}
				nullable = ParseNullable();
				result = Domain.Domains.GetTimeDomain(columnType, (byte)numDigits, nullable);
				break;
			default:
				AssertTokenType(TokenType.Datatype);
				result = null;
				break;
			}
			return result;
		}


		/// <summary>
		/// Inline constraint after a column definition: 2 for PRIMARY KEY, 1 for UNIQUE, 0 when
		/// none follows; ParseCreateTableStatement turns a non-zero result into a one-column key.
		/// </summary>
		private short ParseColumnConstraint() {
			short result;
			switch (lastTokenType) {
			case TokenType.Primary:
				ReadNextToken();
				SkipToken(TokenType.Key);
				result = 2;
				break;
			case TokenType.Unique:
				ReadNextToken();
				result = 1;
				break;
			default:
				result = 0;
				break;
			}
			return result;
		}


		/// <summary>
		/// NOT NULL gives false; an explicit NULL or no clause gives true, so columns are nullable
		/// unless NOT NULL is written.
		/// </summary>
		private bool ParseNullable() {
			bool result;
			switch (lastTokenType) {
			case TokenType.Not:
				ReadNextToken();
				SkipToken(TokenType.Null);
				result = false;
				break;
			case TokenType.Null:
				ReadNextToken();
				result = true;
				break;
			default:
				// explicit NOT NULL or holds NULLs marged as optional
				result = true;
				break;
			}
			return result;
		}


		/// <summary>
		/// Parses the set expression, then an optional ORDER BY list of expressions, each with
		/// optional ASC or DESC. If the top node is a TOP restriction the sorter is placed beneath
		/// it, so "SELECT TOP 5 ... ORDER BY x" becomes
		/// RowCountRestriction(TableSorter(projection)).
		/// </summary>
		private TableExpressionNode ParseQueryExpression() {
			TableExpressionNode result = ParseTableExpression();
			if (lastTokenType == TokenType.Order) {
				ReadNextToken();
				SkipToken(TokenType.By);
				TableSorter ordered;
				RowCountRestriction restriction = result as RowCountRestriction;
				if (restriction != null) {
					ordered = new TableSorter(session, restriction.TableSubExpression);
					restriction.SetTableSubExpression(ordered);
				} else {
					ordered = new TableSorter(session, result);
					result = ordered;
				}
				while (true) {
					Expression sortExp = ParseExpression();
					bool reverseSort = false;
					if (lastTokenType == TokenType.Asc) {
						ReadNextToken();
					} else if (lastTokenType == TokenType.Desc) {
						reverseSort = true;
						ReadNextToken();
					}
					ordered.AddSortItem(sortExp, reverseSort);
					if (lastTokenType != TokenType.Comma) break;
					ReadNextToken();
				}
			}
			return result;
		}


		/// <summary>
		/// CATALOG name; the keyword is still current on entry.
		/// </summary>
		private CreateCatalogStatement ParseCreateCatalogStatement() {
			CreateCatalogStatement result = null;
			SkipToken(TokenType.Catalog);
			AssertTokenType(TokenType.Identifier);
			result = new CreateCatalogStatement(session, this.lastTokenString);
			ReadNextToken();
			return result;
		}


		/// <summary>
		/// FUNCTION, PROCEDURE or AGGREGATE name (parameters) [RETURNS domain] [AS] body. The name
		/// must not already resolve to a routine, because the lexer would then have typed it
		/// FunctionCall or ProcedureCall.
		/// </summary>
		private CreateRoutineStatement ParseCreateRoutineStatement() {
			CreateRoutineStatement result;
			CreateRoutineStatement.RoutineType routineType;
			switch (lastTokenType) {
			case TokenType.Function: routineType = CreateRoutineStatement.RoutineType.Function; break;
			case TokenType.Procedure: routineType = CreateRoutineStatement.RoutineType.Procedure; break;
			case TokenType.Aggregate: routineType = CreateRoutineStatement.RoutineType.Aggregate; break;
			default: throw CreateUnexpectedTokenError(TokenType.Function, null);
			}
			ReadNextToken();
			if (lastTokenType == TokenType.FunctionCall || lastTokenType == TokenType.ProcedureCall)
				throw CreateUnexpectedTokenError(TokenType.Identifier, "A function with this name already exists");
			AssertTokenType(TokenType.Identifier);
			result = new CreateRoutineStatement(session, routineType, lastTokenString);
			ReadNextToken();
			SkipToken(TokenType.LeftParenthesis);
			while (lastTokenType != TokenType.RightParenthesis) {
				AssertTokenType(TokenType.Variable);
				string paramName = lastTokenString;
				ReadNextToken();
				if (lastTokenType == TokenType.As) ReadNextToken();
				Domain paramDomain = ParseDomain();
				result.AddParameter(paramName, paramDomain);
				// A comma is demanded only before something other than ')', so an empty list "()"
				// and a trailing comma "(@a INTEGER,)" are both accepted.
				if (lastTokenType != TokenType.RightParenthesis) SkipToken(TokenType.Comma);
			}
			ReadNextToken();
			// Only functions and aggregates declare a result domain; procedures get null.
			if (routineType == CreateRoutineStatement.RoutineType.Function || routineType == CreateRoutineStatement.RoutineType.Aggregate) {
				SkipToken(TokenType.Returns);
				Domain resultType = ParseDomain();
				result.SetReturnType(resultType);
			} else {
				result.SetReturnType(null);
			}
			if (lastTokenType == TokenType.As) ReadNextToken();
			switch (lastTokenType) {
			// Body forms: a BEGIN block for functions and procedures, EXTERNAL NAME for any kind,
			// or RETURN expression for functions only. The block is parsed without a parent block.
			case TokenType.Begin: {
				if (routineType != CreateRoutineStatement.RoutineType.Function && routineType != CreateRoutineStatement.RoutineType.Procedure) throw CreateUnexpectedTokenError(TokenType.External, null);
				result.SetStatement(ParseBlock(null));
				} break;
			// A bracketed class such as [MyNamespace.MyClass] is one identifier token, so its dots
			// are not split; functions and procedures then need ".method", aggregates do not.
			case TokenType.External:
				// syntax for external aggregate declaration: [namespace - class] , assembly
				// syntax for external function or procedure declaration: [namespace - class].method name, assembly
				string syntaxExample = routineType == CreateRoutineStatement.RoutineType.Aggregate ? "Example for external aggregate is '[MyNamespace.MyClass],MyAssembly'."
					: "Example for external function is '[MyNamespace.MyClass].MyStaticFunction,MyAssembly'.";
				ReadNextToken();
				SkipToken(TokenType.Name);
				AssertTokenType(TokenType.Identifier, syntaxExample);
				string classIdentifier = lastTokenString;
				ReadNextToken();
				string methodName;
				if (routineType == CreateRoutineStatement.RoutineType.Function || routineType == CreateRoutineStatement.RoutineType.Procedure) {
					SkipToken(TokenType.Dot, syntaxExample);
					AssertTokenType(TokenType.Identifier, syntaxExample);
					methodName = lastTokenString;
					ReadNextToken();
				} else {
					methodName = null;
				}
				SkipToken(TokenType.Comma, syntaxExample);
				// The assembly name must be a single identifier token, so a dotted assembly name
				// needs brackets or quotes.
				AssertTokenType(TokenType.Identifier, syntaxExample);
				string assemblyName = lastTokenString;
				ReadNextToken();
				result.SetExternalMethod(assemblyName, classIdentifier, methodName);
				break;
			case TokenType.Return:
				if (routineType != CreateRoutineStatement.RoutineType.Function) throw CreateUnexpectedTokenError(TokenType.Begin, null);
				ReadNextToken();
				result.SetStatement(new ReturnStatement(session, ParseExpression()));
				break;
			default:
				throw CreateUnexpectedTokenError(TokenType.Return, null);
			}
			// Consuming the semicolon here leaves nothing for ParseStatement's own semicolon
			// check.
			if (lastTokenType == TokenType.Semicolon) ReadNextToken();
			return result;
		}



		/// <summary>
		/// [UNIQUE] INDEX or FULLTEXTINDEX name ON table, then a full-text column list, AS
		/// expression, or a column list. For the full-text form the fourth constructor argument
		/// receives createDictionary, where the other forms pass unique.
		/// </summary>
		private CreateIndexStatement ParseCreateIndexStatement() {
			CreateIndexStatement result = null;
			bool unique = false;
			if (lastTokenType == TokenType.Unique) {
				unique = true;
				ReadNextToken();
			}
			bool fulltextIndex = false;
			if (lastTokenType == TokenType.FulltextIndex) {
				fulltextIndex = true;
				ReadNextToken();
			} else {
				SkipToken(TokenType.Index);
			}
			AssertTokenType(TokenType.Identifier);
			string indexName = lastTokenString;
			ReadNextToken();
			SkipToken(TokenType.On);
			string tableName = lastTokenString;
			ReadNextToken();
			// Full-text form: (columns) DICTIONARY name, then optional CREATE and UPDATE flags,
			// which must appear in that order.
			if (fulltextIndex) {
				List<string> columnNames = new List<string>();
				SkipToken(TokenType.LeftParenthesis);
				while (true) {
					AssertTokenType(TokenType.Identifier);
					columnNames.Add(lastTokenString);
					ReadNextToken();
					if (lastTokenType == TokenType.RightParenthesis) break;
					SkipToken(TokenType.Comma);
				}
				SkipToken(TokenType.RightParenthesis);
				SkipToken(TokenType.Dictionary);
				AssertTokenType(TokenType.Identifier);
				string dictionaryName = lastTokenString;
				ReadNextToken();
				bool createDictionary = false;
				if (lastTokenType == TokenType.Create) { 
					createDictionary = true;
					ReadNextToken(); 
				}
				bool updateDictionary = false;
				if (lastTokenType == TokenType.Update) {
					updateDictionary = true;
					ReadNextToken();
				}
				result = new CreateIndexStatement(session, tableName, indexName, createDictionary);
				result.SetIndexDefinition(new FulltextIndexDefinition(dictionaryName, columnNames, updateDictionary));
			} else if (lastTokenType == TokenType.As) { // Expression index
				IndexExpression indexDefinition = new IndexExpression();
				ReadNextToken();
				indexDefinition.SetExpression(ParseExpression());
				bool descending = false;
				if (lastTokenType == TokenType.Asc) {
					ReadNextToken();
				} else if (lastTokenType == TokenType.Desc) {
					descending = true;
					ReadNextToken();
				}
				result = new CreateIndexStatement(session, tableName, indexName, unique);
				indexDefinition.SetDescending(descending);
				result.SetIndexDefinition(indexDefinition);
			} else { // Standard index
				// Column index: one level per listed column, each with its own ASC or DESC,
				// descending false by default.
				IndexVector indexDefinition = new IndexVector();
				SkipToken(TokenType.LeftParenthesis);
				while (true) {
					AssertTokenType(TokenType.Identifier);
					string columnName = lastTokenString;
					ReadNextToken();
					bool descending = false;
					if (lastTokenType == TokenType.Asc) {
						ReadNextToken();
					} else if (lastTokenType == TokenType.Desc) {
						descending = true;
						ReadNextToken();
					}
					indexDefinition.AddLevel(columnName, 0, descending);
					if (lastTokenType != TokenType.Comma) break;
					ReadNextToken();
				}
				SkipToken(TokenType.RightParenthesis);
				result = new CreateIndexStatement(session, tableName, indexName, unique);
				result.SetIndexDefinition(indexDefinition);
			}
			return result;
		}


		/// <summary>
		/// Repeats while a pass finds LEVEL, SIZE or ENCRYPTION, so these may come in any order,
		/// e.g. "SIZE 10 LEVEL 5". LEVEL must be 5. A KEY 'literal' clause is read and discarded
		/// but does not by itself keep the loop going.
		/// </summary>
		private void ParseTableProperties(ref int size, ref EncryptionAlgorithm encryptionAlgorithm, ref string password) {
			bool hasProperty;
			do {
				hasProperty = false;
				if (lastTokenType == TokenType.Level) {
					hasProperty = true;
					ReadNextToken();
					AssertTokenType(TokenType.IntegerLit);
					if (int.Parse(lastTokenString) != 5)
						throw new TurboDBException("TurboDB Managed doese not support table lables before table level 5.");
					ReadNextToken();
				}
				if (lastTokenType == TokenType.Size) {
					hasProperty = true;
					ReadNextToken();
					AssertTokenType(TokenType.IntegerLit);
					size = int.Parse(lastTokenString);
					ReadNextToken();
				}
				if (lastTokenType == TokenType.Encryption) {
					hasProperty = true;
					ReadNextToken();
					AssertTokenType(TokenType.StringLit);
					encryptionAlgorithm = Encryption.ParseEncryptionAlgorithm(lastTokenString);
					ReadNextToken();
					// A PASSWORD string is required after ENCRYPTION unless the parsed algorithm
					// is None or has the numeric value zero; the password may be an empty literal.
					if (encryptionAlgorithm != EncryptionAlgorithm.None && encryptionAlgorithm != 0) {
						SkipToken(TokenType.Password);
						AssertTokenType(TokenType.StringLit);
						password = lastTokenString; // could be empty
						ReadNextToken();
					}
				}
				if (lastTokenType == TokenType.Key) { // not supported
					ReadNextToken();
					SkipToken(TokenType.StringLit);
				}
			} while (hasProperty);
		}


		/// <summary>
		/// CREATE TABLE name [properties] (element, ...). Each pass first reads past the '(' or
		/// ','; continue inside a do-while jumps to the condition, so elements keep coming while a
		/// comma is current. Encryption starts as Default here, not None as in ALTER TABLE.
		/// </summary>
		private CreateTableStatement ParseCreateTableStatement() {
			SkipToken(TokenType.Table);
			AssertTokenType(TokenType.Identifier);
			CreateTableStatement result = new CreateTableStatement(session, lastTokenString);
			ReadNextToken();
			int size = 0;
			EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.Default;
			string password = null;
			ParseTableProperties(ref size, ref encryptionAlgorithm, ref password);
			result.EncryptionAlgorithm = encryptionAlgorithm;
			result.Password = password;
			AssertTokenType(TokenType.LeftParenthesis);
			do {
				ReadNextToken();
				switch (lastTokenType) {
				case TokenType.Check:
				case TokenType.Constraint:
				case TokenType.Foreign:
				case TokenType.Primary:
				case TokenType.Unique: {
					string constraintName;
					// CONSTRAINT name must be followed by CHECK, FOREIGN KEY, PRIMARY KEY or
					// UNIQUE for anything to be added.
					if (lastTokenType == TokenType.Constraint) {
						ReadNextToken();
						AssertTokenType(TokenType.Identifier);
						constraintName = this.lastTokenString;
						ReadNextToken();
					} else {
						constraintName = null;
					}
					switch (lastTokenType) {
					case TokenType.Check:
						result.Constraints.Add(ParseCheckDefinition(constraintName));
						continue;
					case TokenType.Foreign:
						result.ForeignKeys.Add(ParseForeignKey(constraintName));
						continue;
					case TokenType.Primary:
					case TokenType.Unique:
						result.KeyDefinitions.Add(ParseKeyDefinition(constraintName));
						continue;

					}
					continue;
				}
				default: {
					// A column definition may carry an inline PRIMARY KEY or UNIQUE, which is
					// stored as a one-column key naming the column just added.
					result.ColumnDefinitions.Add(ParseColumnDefinition());
					short columnConstraint = ParseColumnConstraint();
					if (columnConstraint > 0) {
						KeyDefinition indexDefinition = new KeyDefinition();
						indexDefinition.isPrimary = (columnConstraint == 2);
						indexDefinition.columnNames.Add(result.ColumnDefinitions[result.ColumnDefinitions.Count - 1].Name);
						result.KeyDefinitions.Add(indexDefinition);
					}
					continue;
				}
				}

			} while (lastTokenType == TokenType.Comma);
			// The element loop ends on the first token that is not a comma, which must be the
			// closing parenthesis.
			SkipToken(TokenType.RightParenthesis);
			return result;
		}


		/// <summary>
		/// ALTER CATALOG has no further syntax: the keyword is consumed and an empty statement
		/// returned.
		/// </summary>
		private AlterCatalogStatement ParseAlterCatalogStatement() {
			ReadNextToken();
			AlterCatalogStatement result = new AlterCatalogStatement(session);
			return result;
		}


		/// <summary>
		/// ALTER TABLE name, optional table properties, LEVEL, ENCRYPTION and PASSWORD, then
		/// comma-separated ADD, DROP, MODIFY and RENAME actions. PASSWORD is handled here alone, so
		/// it can be changed without an ENCRYPTION clause.
		/// </summary>
		private AlterTableStatement ParseAlterTableStatement() {
			AssertTokenType(TokenType.Table);
			ReadNextToken();
			AssertTokenType(TokenType.Identifier);
			AlterTableStatement result = new AlterTableStatement(session, this.lastTokenString);
			ReadNextToken();
			int size = 0;
			EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.None;
			string password = null;
			ParseTableProperties(ref size, ref encryptionAlgorithm, ref password);
			result.EncryptionAlgorithm = encryptionAlgorithm;
			result.Password = password;
			if (lastTokenType == TokenType.Level) {
				ReadNextToken();
				AssertTokenType(TokenType.IntegerLit);
				if (int.Parse(lastTokenString) != 5)
					throw new TurboDBException("TurboDB Managed doese not support table levels below 5.");
				ReadNextToken();
			}
			if (lastTokenType == TokenType.Encryption) {
				ReadNextToken();
				AssertTokenType(TokenType.StringLit);
				result.EncryptionAlgorithm = Encryption.ParseEncryptionAlgorithm(lastTokenString);
				ReadNextToken();
			}
			if (lastTokenType == TokenType.Password) {
				SkipToken(TokenType.Password);
				AssertTokenType(TokenType.StringLit);
				result.Password = this.lastTokenString;
				ReadNextToken();
			}

			// Actions are optional; "ALTER TABLE t PASSWORD 'x'" ends here.
			if (lastTokenType == TokenType.None || lastTokenType == TokenType.Semicolon)
				return result;
			do {
				string constraintName;
				switch (lastTokenType) {
				// ADD [CONSTRAINT name] PRIMARY KEY/UNIQUE/CHECK/FOREIGN KEY, or ADD [COLUMN]
				// column definition; a constraint name in front of a column definition is
				// rejected.
				case TokenType.Add:
					ReadNextToken();
					constraintName = null;
					if (lastTokenType == TokenType.Constraint) {
						ReadNextToken();
						AssertTokenType(TokenType.Identifier);
						constraintName = lastTokenString;
						ReadNextToken();
					}
					if (lastTokenType == TokenType.Primary || lastTokenType == TokenType.Unique) {
						result.AddKey(ParseKeyDefinition(constraintName));
					} else if (lastTokenType == TokenType.Check) {
						result.AddCheck(ParseCheckDefinition(constraintName));
					} else if (lastTokenType == TokenType.Foreign) {
						result.AddForeignKey(ParseForeignKey(constraintName));
					} else {
						if (constraintName != null)
							throw CreateUnexpectedTokenError("CHECK/UNIQUE/PRIMARY KEY/FOREIGN KEY", null);
						if (lastTokenType == TokenType.Column) ReadNextToken();
						result.AddColumn(ParseColumnDefinition());
					}
					break;
				// DROP CONSTRAINT name or DROP [COLUMN] name.
				case TokenType.Drop: {
					ReadNextToken();
					constraintName = null;
					if (lastTokenType == TokenType.Constraint) {
						ReadNextToken();
						AssertTokenType(TokenType.Identifier);
						result.DropConstraint(lastTokenString);
						ReadNextToken();
					} else {
						if (lastTokenType == TokenType.Column) ReadNextToken();
						AssertTokenType(TokenType.Identifier);
						result.DropColumn(lastTokenString);
						ReadNextToken();
					}
				} break;
				// MODIFY [COLUMN] takes a complete column definition, not just the changed parts.
				case TokenType.Modify:
					ReadNextToken();
					if (lastTokenType == TokenType.Column) ReadNextToken();
					result.ModifyColumn(ParseColumnDefinition());
					break;
				// RENAME [COLUMN] old TO new.
				case TokenType.Rename: {
					ReadNextToken();
					if (lastTokenType == TokenType.Column) ReadNextToken();
					AssertTokenType(TokenType.Identifier);
					string oldColumnName = lastTokenString;
					ReadNextToken();
					SkipToken(TokenType.To);
					AssertTokenType(TokenType.Identifier);
					result.RenameColumn(oldColumnName, lastTokenString);
					ReadNextToken();
				} break;
				default:
					throw CreateUnexpectedTokenError(TokenType.Add, null);
				}
				// Actions are separated by commas; any other token ends the list.
				if (lastTokenType != TokenType.Comma) break;
				SkipToken(TokenType.Comma);
			} while (true);
			return result;
		}


		/// <summary>
		/// RENAME TABLE t TO n, or RENAME INDEX t.i TO n; the index name stays null for tables.
		/// </summary>
		private RenameStatement ParseRenameStatement() {
			SkipToken(TokenType.Rename);
			string tableName;
			string indexName;
			switch (lastTokenType) {
			case TokenType.Index:
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				tableName = lastTokenString;
				ReadNextToken();
				SkipToken(TokenType.Dot);
				AssertTokenType(TokenType.Identifier);
				indexName = lastTokenString;
				ReadNextToken();
				break;
			case TokenType.Table:
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				tableName = lastTokenString;
				indexName = null;
				ReadNextToken();
				break;
			default:
				throw CreateUnexpectedTokenError(TokenType.Table, null);
			}
			SkipToken(TokenType.To);
			AssertTokenType(TokenType.Identifier);
			string newName = lastTokenString;
			ReadNextToken();
			return new RenameStatement(session, tableName, indexName, newName);
		}


		/// <summary>
		/// DROP TABLE t, DROP INDEX t.i, or DROP FUNCTION/PROCEDURE/AGGREGATE name. The routine
		/// name is accepted whether or not the lexer resolved it, and the final ReadNextToken
		/// consumes the last name in every branch.
		/// </summary>
		private DataStatement ParseDropStatement() {
			SkipToken(TokenType.Drop);
			DataStatement result;
			switch (lastTokenType) {
			case TokenType.Table:
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				result = new DropStatement(session, lastTokenString, null);
				break;
			case TokenType.Index:
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				string tableName = lastTokenString;
				ReadNextToken();
				SkipToken(TokenType.Dot);
				AssertTokenType(TokenType.Identifier);
				result = new DropStatement(session, tableName, lastTokenString);
				break;
			case TokenType.Aggregate:
			case TokenType.Function:
			case TokenType.Procedure:
				ReadNextToken();
				if (lastTokenType != TokenType.FunctionCall && lastTokenType != TokenType.ProcedureCall && lastTokenType != TokenType.Identifier)
					throw CreateUnexpectedTokenError(TokenType.Identifier, "routine name");
				result = new DropRoutineStatement(session, this.lastTokenString);
				break;
			default:
				throw CreateUnexpectedTokenError("TABLE/INDEX/FUNCTION/PROCEDURE/AGGREGATE",null);
			}
			ReadNextToken();
			return result;
		}


		/// <summary>
		/// CALL name(arguments): the name must have been resolved to a procedure while lexing, and
		/// lastFunctionInfo is read while that token is still current. An empty list and a trailing
		/// comma are accepted.
		/// </summary>
		private CallStatement ParseCallStatement() {
			ReadNextToken();
			AssertTokenType(TokenType.ProcedureCall, "procedure name");
			CallStatement result = new CallStatement(session, this.lastFunctionInfo);
			ReadNextToken();
			SkipToken(TokenType.LeftParenthesis);
			while(lastTokenType != TokenType.RightParenthesis) {
				result.AddArgument(ParseExpression());
				if (lastTokenType != TokenType.RightParenthesis) SkipToken(TokenType.Comma);
			}
			ReadNextToken();
			return result;
		}


		/// <summary>
		/// At most one leading sign is allowed and it is stored on the factor itself; "- -x" fails
		/// because the second Minus hits the default case, and "--x" is a comment.
		/// </summary>
		private Factor ParseFactor() {
			Factor result;
			bool isMinus = false;
			if (lastTokenType == TokenType.Minus || lastTokenType == TokenType.Plus) {
				isMinus = (lastTokenType == TokenType.Minus);
				ReadNextToken();
			}

			switch (lastTokenType) {
			// A name or table.name becomes a column reference.
			case TokenType.Identifier:
				string name1 = this.lastTokenString;
				ReadNextToken();
				if (lastTokenType == TokenType.Dot) {
					ReadNextToken();
					AssertTokenType(TokenType.Identifier);
					result = new ColumnReference(name1, this.lastTokenString);
					ReadNextToken();
				} else {
					result = new ColumnReference(null, name1);
				}
				result.SetNegative(isMinus);
				break;
			case TokenType.Variable:
				// A variable becomes a column reference whose table part is the literal "_Param".
				result = new ColumnReference("_Param", this.lastTokenString);
				result.SetNegative(isMinus);
				ReadNextToken();
				break;
			// A parenthesis opens either a scalar subquery, when SELECT follows, or a nested
			// expression.
			case TokenType.LeftParenthesis:
				ReadNextToken();
				if (lastTokenType == TokenType.Select)
					result = new SelectFactor(isMinus, ParseSelectExpression());
				else result = new ExpressionFactor(isMinus, ParseExpression());
				SkipToken(TokenType.RightParenthesis);
				break;
			case TokenType.True: case TokenType.False:
				result = new Literal(lastTokenType == TokenType.True, isMinus);
				ReadNextToken();
				break;
			case TokenType.IntegerLit:
				// Parsed as a 64-bit integer; the sign is kept separately in isMinus.
				result = new Literal(Int64.Parse(lastTokenString, NumberStyles.Integer), isMinus);
				ReadNextToken();
				break;
			case TokenType.FloatLit:
				// Invariant culture keeps '.' as the decimal separator regardless of the machine's
				// locale.
				result = new Literal(double.Parse(lastTokenString, CultureInfo.InvariantCulture), isMinus);
				ReadNextToken();
				break;
			case TokenType.TimeLit:
				// Time literals carry a time domain whose precision is derived from the literal
				// text.
				result = new Literal(lastTokenString.ParseTime(), isMinus, Domain.Domains.GetTimeDomain(TurboDBType.Time, lastTokenString.ParseDateTimePrecision(), false));
				ReadNextToken();
				break;
			case TokenType.DateLit:
				result = new Literal(lastTokenString.ParseDate(), isMinus);
				ReadNextToken();
				break;
			case TokenType.DateTimeLit:
				// The underscore joining date and time in the literal is replaced by a space
				// before parsing; the precision is still taken from the original text.
				string dateTime = lastTokenString.Replace('_', ' '); // convert to displayable format
				result = new Literal(dateTime.ParseTimestamp(), isMinus, Domain.Domains.GetTimeDomain(TurboDBType.DateTime, lastTokenString.ParseDateTimePrecision(), false));
				ReadNextToken();
				break;
			case TokenType.StringLit:
				result = new Literal(this.lastTokenString, isMinus);
				ReadNextToken();
				break;
			case TokenType.Null:
				result = new Literal((object)DBNull.Value, isMinus);
				ReadNextToken();
				break;
			// Typed literals DATE '...', TIME '...' and TIMESTAMP '...' take their value from a
			// following string literal.
			case TokenType.Date:
				ReadNextToken();
				AssertTokenType(TokenType.StringLit);
				result = new Literal(lastTokenString.ParseDate(), isMinus);
				ReadNextToken();
				break;
			case TokenType.Time:
				ReadNextToken();
				AssertTokenType(TokenType.StringLit);
				result = new Literal(lastTokenString.ParseTime(), isMinus, Domain.Domains.GetTimeDomain(TurboDBType.Time, lastTokenString.ParseDateTimePrecision(), false));
				ReadNextToken();
				break;
			case TokenType.TimeStamp:
				ReadNextToken();
				AssertTokenType(TokenType.StringLit);
				result = new Literal(lastTokenString.ParseTimestamp(), isMinus, Domain.Domains.GetTimeDomain(TurboDBType.DateTime, lastTokenString.ParseDateTimePrecision(), false));
				ReadNextToken();
				break;
			case TokenType.Case:
				ReadNextToken();
				result = ParseCaseFactor(isMinus);
				break;
			// CAST(expression AS domain); the domain is parsed with ParseDomain, so NULL or NOT
			// NULL is also allowed there.
			case TokenType.Cast:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				result = new CastFunction(ParseExpression());
				SkipToken(TokenType.As);
				((CastFunction)result).SetTargetDomain(ParseDomain());
				SkipToken(TokenType.RightParenthesis);
				break;
			// CURRENTRECORDID(table) accepts the table as an identifier or a string literal.
			case TokenType.CurrentRecordId:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				if (lastTokenType != TokenType.Identifier && lastTokenType != TokenType.StringLit)
					throw CreateUnexpectedTokenError(TokenType.Identifier, "Table name expected");
				result = new CurrentRecordIdFunction(session.MainCatalog, lastTokenString);
				ReadNextToken();
				SkipToken(TokenType.RightParenthesis);
				break;
			// EXTRACT(part FROM expression). Parts the lexer resolved to a routine are matched by
			// the routine's name exactly as spelled ("Year", "Month" ...); WEEKDAY and WEEKDAYNAME
			// arrive as identifiers and are compared upper-cased.
			case TokenType.Extract:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				ExtractFunction.Part part;
				if (lastTokenType == TokenType.FunctionCall) {
					switch (lastFunctionInfo.name) {
					case "Year": part = ExtractFunction.Part.Year; break;
					case "Month": part = ExtractFunction.Part.Month; break;
					case "Day": part = ExtractFunction.Part.Day; break;
					case "Week": part = ExtractFunction.Part.Week; break;
					case "Hour": part = ExtractFunction.Part.Hour; break;
					case "Minute": part = ExtractFunction.Part.Minute; break;
					case "Second": part = ExtractFunction.Part.Second; break;
					case "Millisecond": part = ExtractFunction.Part.Millisecond; break;
					default: throw CreateUnexpectedTokenError("YEAR/MONTH/DAY/...", null);
					}
				} else if (lastTokenType == TokenType.Identifier) {
					switch (lastTokenString.ToUpper(CultureInfo.InvariantCulture)) {
					case "WEEKDAY": part = ExtractFunction.Part.WeekDay; break;
					case "WEEKDAYNAME": part = ExtractFunction.Part.WeekDayName; break;
					default: throw CreateUnexpectedTokenError("YEAR/MONTH/DAY/...", null);
					}
				} else
					throw CreateUnexpectedTokenError("YEAR/MONTH/DAY/...", null);
				ReadNextToken();
				SkipToken(TokenType.From);
				result = new ExtractFunction(part, ParseExpression());
				SkipToken(TokenType.RightParenthesis);
				break;
			// NULLIF takes exactly two arguments separated by a comma.
			case TokenType.NullIf:
				ReadNextToken();
				SkipToken(TokenType.LeftParenthesis);
				result = new NullIfFunction();
				((NullIfFunction)result).AddArgument(ParseExpression());
				SkipToken(TokenType.Comma);
				((NullIfFunction)result).AddArgument(ParseExpression());
				SkipToken(TokenType.RightParenthesis);
				break;
			// A few routines have SQL-specific argument syntax and are matched by routine name;
			// every other function goes through ParseScalarFunction.
			case TokenType.FunctionCall:
				switch (lastFunctionInfo.name) {
				// SUBSTRING(s FROM start [FOR length]) gives two or three arguments.
				case "SubString":
					result = new ScalarFunction(this.lastFunctionInfo);
					ReadNextToken();
					SkipToken(TokenType.LeftParenthesis);
					((Function)result).AddArgument(ParseExpression());
					SkipToken(TokenType.From);
					((Function)result).AddArgument(ParseExpression());
					if (lastTokenType == TokenType.For) {
						SkipToken(TokenType.For);
						((Function)result).AddArgument(ParseExpression());
					}
					SkipToken(TokenType.RightParenthesis);
					result.SetNegative(isMinus);
					break;
				case "Trim":
					result = new ScalarFunction(this.lastFunctionInfo);
					ReadNextToken();
					SkipToken(TokenType.LeftParenthesis);
					bool usePattern = false;
					long tagList;
					// TRIM always gets three arguments: mode (1 leading, 2 trailing, 3 both),
					// pattern, source. TRIM(LEADING 'x' FROM s) gives (1, "x", s); TRIM(s) gives
					// (3, " ", s); the pattern literal is only looked for after a mode keyword.
					if (lastTokenType == TokenType.Leading || lastTokenType == TokenType.Trailing || lastTokenType == TokenType.Both) {
						usePattern = true;
						switch (lastTokenType) {
						case TokenType.Leading: tagList = 1; break;
						case TokenType.Trailing: tagList = 2; break;
						case TokenType.Both: default: tagList = 3; break;
						}
						ReadNextToken();
					} else {
						tagList = 3;
					}
					((Function)result).AddArgument(new Expression(new Literal(tagList, false)));
					string trimPattern = " ";
					if (usePattern && this.lastTokenType == TokenType.StringLit) {
						trimPattern = this.lastTokenString;
						ReadNextToken();
					}
					((Function)result).AddArgument(new Expression(new Literal(trimPattern, false)));
					if (usePattern) SkipToken(TokenType.From);
					((Function)result).AddArgument(ParseExpression());
					SkipToken(TokenType.RightParenthesis);
					result.SetNegative(isMinus);
					break;
				case "Count":
					result = new StandardAggregate((AggregateInfo)lastFunctionInfo);
					ReadNextToken();
					SkipToken(TokenType.LeftParenthesis);
					// COUNT(*) is stored with no argument, while COUNT(expr) stores the
					// expression.
					if (lastTokenType == TokenType.Star) {
						ReadNextToken(); // Count(*) means "count all rows"
					} else {
						((Function)result).AddArgument(ParseExpression());
					}
					SkipToken(TokenType.RightParenthesis);
					result.SetNegative(isMinus);
					return result;
				default:
					result = ParseScalarFunction(lastFunctionInfo, isMinus);
					break;
				}
				break;
			default:
				// Any other token cannot start an operand; the error names an identifier as
				// expected.
				throw CreateUnexpectedTokenError(TokenType.Identifier, null);
			}
			return result;
		}


		/// <summary>
		/// FOREIGN KEY (columns) REFERENCES parent (columns), then any number of ON DELETE or ON
		/// UPDATE clauses with CASCADE or NO ACTION. Column lists are joined into comma-separated
		/// strings, so (a, b) becomes "a,b". Both actions default to Reject, and for repeated
		/// clauses the last one wins.
		/// </summary>
		private ForeignKey ParseForeignKey(string name) {
			ReadNextToken();
			SkipToken(TokenType.Key);

			string childColumns = "";
			AssertTokenType(TokenType.LeftParenthesis);
			do {
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				if (childColumns.Length > 0) childColumns += ",";
				childColumns += lastTokenString;
				ReadNextToken();
			} while (lastTokenType == TokenType.Comma);
			SkipToken(TokenType.RightParenthesis);

			SkipToken(TokenType.References);
			AssertTokenType(TokenType.Identifier);
			string parentTable = lastTokenString;
			ReadNextToken();

			string parentColumns = "";
			AssertTokenType(TokenType.LeftParenthesis);
			do {
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				if (parentColumns.Length > 0) parentColumns += ",";
				parentColumns += lastTokenString;
				ReadNextToken();
			} while (lastTokenType == TokenType.Comma);
			SkipToken(TokenType.RightParenthesis);

			// referential actions
			ForeignKey.Action onDelete = ForeignKey.Action.Reject;
			ForeignKey.Action onUpdate = ForeignKey.Action.Reject;
			while (lastTokenType == TokenType.On) {
				ReadNextToken();
				bool deleteReferencedRecord;
				if (lastTokenType == TokenType.Delete)
					deleteReferencedRecord = true;
				else if (lastTokenType == TokenType.Update)
					deleteReferencedRecord = false;
				else
					throw CreateUnexpectedTokenError(TokenType.Update, null);
				ReadNextToken();
				switch (lastTokenType) {
				case TokenType.Cascade:
					ReadNextToken();
					if (deleteReferencedRecord)
						onDelete = ForeignKey.Action.Cascade;
					else
						onUpdate = ForeignKey.Action.Cascade;
					break;
				case TokenType.No:
					ReadNextToken();
					SkipToken(TokenType.Action);
					if (deleteReferencedRecord)
						onDelete = ForeignKey.Action.Reject;
					else
						onUpdate = ForeignKey.Action.Reject;
					break;
				default:
					// Anything but CASCADE or NO ACTION after ON DELETE/UPDATE raises an error
					// naming CASCADE as expected.
					AssertTokenType(TokenType.Cascade);
					break;
				}
			}

			return new ForeignKey(name, childColumns, parentTable, parentColumns, onUpdate, onDelete);
		}


		/// <summary>
		/// CHECK (condition); the constraint keeps the condition's SQL text, not the parsed tree.
		/// </summary>
		private CheckConstraint ParseCheckDefinition(string name) {
			ReadNextToken();
			SkipToken(TokenType.LeftParenthesis);
			SearchCondition searchCondition = ParseSearchCondition();
			SkipToken(TokenType.RightParenthesis);
			return new CheckConstraint(name, searchCondition.SqlText);
		}


		/// <summary>
		/// PRIMARY KEY (columns) or UNIQUE (columns); both callers only enter with PRIMARY or
		/// UNIQUE current. At least one column is required.
		/// </summary>
		private KeyDefinition ParseKeyDefinition(string name) {
			KeyDefinition result;
			if (lastTokenType == TokenType.Primary) {
				ReadNextToken();
				SkipToken(TokenType.Key);
				result = new KeyDefinition();
				result.isPrimary = true;
			} else if (lastTokenType == TokenType.Unique) {
				ReadNextToken();
				result = new KeyDefinition();
				result.isPrimary = false;
			} else {
				result = null;
			}
			result.name = name;
			AssertTokenType(TokenType.LeftParenthesis);
			do {
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				result.columnNames.Add(lastTokenString);
				ReadNextToken();
			} while (lastTokenType == TokenType.Comma);
			SkipToken(TokenType.RightParenthesis);
			return result;
		}


		/// <summary>
		/// Multiplicative level, left-associative: "a / b * c" becomes Product(Quotient(a, b), c).
		/// '*' means multiplication here because an operand has already been parsed.
		/// </summary>
		private Term ParseTerm() {
			Term result = new Term(ParseFactor());
			while (lastTokenType == TokenType.Star || lastTokenType == TokenType.Slash || lastTokenType == TokenType.Mod || lastTokenType == TokenType.Div) {
				TermType termType;
				switch (lastTokenType) {
				case TokenType.Star: termType = TermType.Product; break;
				case TokenType.Slash: termType = TermType.Quotient; break;
				case TokenType.Mod: termType = TermType.Modulo; break;
				case TokenType.Div: termType = TermType.Division; break;
				default: termType = TermType.Product; break;
				}
				ReadNextToken();
				result = new Term(result, termType, ParseFactor());
			}
			return result;
		}


		/// <summary>
		/// INSERT INTO t DEFAULT VALUES, or an optional (columns) list followed by VALUES
		/// (expressions) or by a query.
		/// </summary>
		private InsertStatement ParseInsertStatement() {
			InsertStatement result = new InsertStatement(session);
			SkipToken(TokenType.Insert);
			SkipToken(TokenType.Into);
			AssertTokenType(TokenType.Identifier);
			result.SetTableName(lastTokenString);
			ReadNextToken();
			if (lastTokenType == TokenType.Default) {
				ReadNextToken();
				SkipToken(TokenType.Values);
			} else {
				if (lastTokenType == TokenType.LeftParenthesis) {
					ReadNextToken();
					while (true) {
						AssertTokenType(TokenType.Identifier);
						result.AddColumn(lastTokenString);
						ReadNextToken();
						if (lastTokenType == TokenType.RightParenthesis) break;
						SkipToken(TokenType.Comma);
					}
					ReadNextToken();
				}
				if (lastTokenType == TokenType.Values) {
					SkipToken(TokenType.Values);
					SkipToken(TokenType.LeftParenthesis);
					while (true) {
						result.AddValue(ParseExpression());
						if (lastTokenType == TokenType.RightParenthesis) break;
						SkipToken(TokenType.Comma);
					}
					SkipToken(TokenType.RightParenthesis);
				} else {
					// Anything other than VALUES is parsed as the source query, which must start
					// with SELECT or '('.
					result.SetSourceQuery(ParseQueryExpression());
				}
			}
			return result;
		}


		/// <summary>
		/// AND is right-recursive in the same way as OR in ParseSearchCondition.
		/// </summary>
		private BooleanTerm ParseBooleanTerm() {
			BooleanFactor booleanFactor = ParseBooleanFactor();
			BooleanTerm nextTerm = null;
			if (this.lastTokenType == TokenType.And) {
				ReadNextToken();
				nextTerm = ParseBooleanTerm();
			}
			return new BooleanTerm(booleanFactor, nextTerm);
		}


		/// <summary>
		/// Entered with the table name current. The do-loop's ReadNextToken consumes SET first and
		/// each comma after it, so every pass starts at a column name; WHERE is optional.
		/// </summary>
		private UpdateStatement ParseUpdateStatement() {
			UpdateStatement result = new UpdateStatement(session);
			AssertTokenType(TokenType.Identifier);
			result.SetTableName(lastTokenString);
			ReadNextToken();
			AssertTokenType(TokenType.Set);
			do {
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				string colName = lastTokenString;
				ReadNextToken();
				SkipToken(TokenType.Equal);
				result.AddAssignment(new Assignment(colName, ParseExpression()));
			} while (lastTokenType == TokenType.Comma);
			if (lastTokenType == TokenType.Where) {
				ReadNextToken();
				result.SetSearchCondition(ParseSearchCondition());
			}
			return result;
		}



		/// <summary>
		/// UPDATE INDEX t.i or t.*; for the star form the token text "*" is passed as the index
		/// name.
		/// </summary>
		private UpdateIndexStatement ParseUpdateIndexStatement() {
			ReadNextToken();
			AssertTokenType(TokenType.Identifier);
			string tableName = lastTokenString;
			ReadNextToken();
			SkipToken(TokenType.Dot);
			if (this.lastTokenType != TokenType.Star)
				AssertTokenType(TokenType.Identifier);
			string indexName = lastTokenString;
			indexName = lastTokenString;
			ReadNextToken();
			return new UpdateIndexStatement(session, tableName, indexName);
		}



		/// <summary>
		/// DELETE FROM t [WHERE condition].
		/// </summary>
		private DeleteStatement ParseDeleteStatement() {
			DeleteStatement result = new DeleteStatement(session);
			SkipToken(TokenType.Delete);
			SkipToken(TokenType.From);
			AssertTokenType(TokenType.Identifier);
			result.SetTableName(lastTokenString);
			ReadNextToken();
			if (this.lastTokenType == TokenType.Where) {
				ReadNextToken();
				result.SetSearchCondition(ParseSearchCondition());
			}
			return result;
		}


		/// <summary>
		/// Comma-separated tables become left-nested cross joins: FROM a, b, c gives Cross(Cross(a,
		/// b), c).
		/// </summary>
		private TableExpressionNode ParseFromClause() {
			TableExpressionNode result = null;
			SkipToken(TokenType.From);
			result = ParseTableReference(false, null);
			while (this.lastTokenType == TokenType.Comma) {
				ReadNextToken();
				result = new TableJoin(session, result, ParseTableReference(false, null), TableJoin.JoinType.Cross, null);
			}
			return result;
		}


		/// <summary>
		/// TOP n; the sub-expression stays null until ParseSelectExpression wraps the finished
		/// query in it.
		/// </summary>
		private RowCountRestriction ParseRowCountRestriction() {
			SkipToken(TokenType.Top);
			AssertTokenType(TokenType.IntegerLit);
			RowCountRestriction rowCount = new RowCountRestriction(session, System.Convert.ToInt32(lastTokenString), null);
			ReadNextToken();
			return rowCount;
		}


		/// <summary>
		/// Parses the select list. A lone '*' adds a null element and must be followed directly by
		/// FROM. For each other element a "t.*" is tried first from a saved position; if it is not
		/// that, the lexer rewinds and the element is parsed as an expression with an optional
		/// alias.
		/// </summary>
		private TableProjection ParseSelectClause() {
			TableProjection result = new TableProjection(session);
			if (lastTokenType == TokenType.Distinct) {
				result.SetDistinct(true);
				ReadNextToken();
			}
			if (lastTokenType == TokenType.Star) {
				result.AddSelectElement(null);
				ReadNextToken();
				AssertTokenType(TokenType.From);
			} else {
				while (true) {
					bool starExpansion = false;
					SaveState();
					if (lastTokenType == TokenType.Identifier) {
						string tableName = lastTokenString;
						ReadNextToken();
						if (lastTokenType == TokenType.Dot) {
							ReadNextToken();
							if (lastTokenType == TokenType.Star) {
								result.AddSelectElement(tableName);
								ReadNextToken();
								starExpansion = true;
							}
						}
					}
					if (starExpansion) {
						RemoveState();
					} else {
						RestoreState();
						Expression expression = ParseExpression();
						string alias = null;
						if (lastTokenType == TokenType.As) {
							ReadNextToken();
							AssertTokenType(TokenType.Identifier);
							alias = lastTokenString;
							ReadNextToken();
						} else if (lastTokenType == TokenType.Identifier) {
							alias = lastTokenString;
							ReadNextToken();
						}
						result.AddSelectElement(alias, expression);
					}
					if (lastTokenType != TokenType.Comma) break;
					SkipToken(TokenType.Comma);
				}
			}
			return result;
		}


		/// <summary>
		/// Entered with SELECT current and consumes it. The tree is built inside out: FROM source,
		/// then a WHERE filter, a GROUP BY grouper, a HAVING filter over a grouper (one with no
		/// grouping expressions is added when GROUP BY is absent), the projection on top, and TOP
		/// outermost. Without FROM the projection has no source.
		/// </summary>
		private TableExpressionNode ParseSelectExpression() {
			ReadNextToken();
			TableExpressionNode result;
			RowCountRestriction resultCount = null;
			if (lastTokenType == TokenType.Top) resultCount = ParseRowCountRestriction();

			TableProjection query = ParseSelectClause();
			if (lastTokenType == TokenType.From) {
				result = ParseFromClause();
				if (lastTokenType == TokenType.Where) {
					ReadNextToken();
					result = new TableFilter(session, ParseSearchCondition(), result);
				}
				if (lastTokenType == TokenType.Group) {
					TableGrouper groupedResult = new TableGrouper(session, result, null, false);
					ReadNextToken();
					SkipToken(TokenType.By);
					while (true) {
						groupedResult.AddGroupingExpression(ParseExpression());
						if (lastTokenType != TokenType.Comma) break;
						SkipToken(TokenType.Comma);
					}
					result = groupedResult;
				}
				if (lastTokenType == TokenType.Having) {
					if (!(result is TableGrouper))
						result = new TableGrouper(session, result, null, false);
					ReadNextToken();
					result = new TableFilter(session, ParseSearchCondition(), result);
				}
				query.SetTableSubExpression(result);
				result = query;
			} else {
				result = query;
			}

			if (resultCount != null) {
				resultCount.SetTableSubExpression(result);
				result = resultCount;
			}
			return result;
		}


		/// <summary>
		/// UNION and EXCEPT are right-recursive, so "a UNION b EXCEPT c" becomes Union(a,
		/// Difference(b, c)); INTERSECT binds tighter because ParseTableTerm handles it first. ALL
		/// keeps duplicate rows.
		/// </summary>
		private TableExpressionNode ParseTableExpression() {
			TableExpressionNode result = ParseTableTerm();
			if (lastTokenType == TokenType.Union || lastTokenType == TokenType.Except) {
				TokenType operationType = lastTokenType;
				ReadNextToken();
				bool allowDuplicateRows;
				if (lastTokenType == TokenType.All) {
					allowDuplicateRows = true;
					ReadNextToken();
				} else
					allowDuplicateRows = false;
				List<string> columnNames = ParseCorrespondingBy();
				if (operationType == TokenType.Union)
					result = new TableUnion(session, result, ParseTableExpression(), allowDuplicateRows, columnNames);
				else
					result = new TableDifference(session, result, ParseTableExpression(), allowDuplicateRows, columnNames);
			}
			return result;
		}


		/// <summary>
		/// INTERSECT [ALL] [CORRESPONDING BY (...)], right-recursive like UNION.
		/// </summary>
		private TableExpressionNode ParseTableTerm() {
			TableExpressionNode result = ParseTablePrimitive();
			if (lastTokenType == TokenType.Intersect) {
				ReadNextToken();
				bool allowDuplicateRows;
				if (lastTokenType == TokenType.All) {
					allowDuplicateRows = true;
					ReadNextToken();
				} else
					allowDuplicateRows = false;
				List<string> columnNames = ParseCorrespondingBy();
				result = new TableIntersection(session, result, ParseTableTerm(), allowDuplicateRows, columnNames);
			}
			return result;
		}


		/// <summary>
		/// A set operand is either a parenthesized table expression or a SELECT block; anything
		/// else raises an error naming SELECT as expected.
		/// </summary>
		private TableExpressionNode ParseTablePrimitive() {
			TableExpressionNode result;
			if (lastTokenType == TokenType.LeftParenthesis) {
				ReadNextToken();
				result = ParseTableExpression();
				SkipToken(TokenType.RightParenthesis);
			} else if (lastTokenType == TokenType.Select) {
				result = ParseSelectExpression();
			} else {
				throw CreateUnexpectedTokenError(TokenType.Select, null);
			}
			return result;
		}


		/// <summary>
		/// Table name followed by an optional alias, given as AS name or as a bare identifier.
		/// </summary>
		private TableAccess ParseTableWithAlias() {
			AssertTokenType(TokenType.Identifier);
			string tableName = lastTokenString;
			ReadNextToken();
			string aliasName;
			if (lastTokenType == TokenType.As) {
				ReadNextToken();
				AssertTokenType(TokenType.Identifier);
				aliasName = lastTokenString;
				ReadNextToken();
			} else if (lastTokenType == TokenType.Identifier) {
				aliasName = lastTokenString;
				ReadNextToken();
			} else {
				aliasName = null;
			}
			return new TableAccess(session, tableName, aliasName, false);
		}


		/// <summary>
		/// Builds a left-deep join chain: each pass creates a join whose left side is the result so
		/// far and lets ParseTableReference fill the right side, so "a JOIN b ON x JOIN c ON y"
		/// gives Join(Join(a, b), c). A bare JOIN is inner, OUTER is optional after LEFT or RIGHT,
		/// and only CROSS joins skip ON.
		/// </summary>
		private TableJoin ParseTableJoin(TableExpressionNode leftReference) {
			TableJoin result;
			do {
				TableJoin.JoinType joinType;
				if (this.lastTokenType == TokenType.Cross) {
					ReadNextToken();
					AssertTokenType(TokenType.Join);
					joinType = TableJoin.JoinType.Cross;
				} else if (this.lastTokenType == TokenType.Inner) {
					ReadNextToken();
					AssertTokenType(TokenType.Join);
					joinType = TableJoin.JoinType.Inner;
				} else if (this.lastTokenType == TokenType.Left) {
					ReadNextToken();
					if (this.lastTokenType == TokenType.Outer)
						ReadNextToken();
					AssertTokenType(TokenType.Join);
					joinType = TableJoin.JoinType.LeftOuter;
				} else if (this.lastTokenType == TokenType.Right) {
					ReadNextToken();
					if (this.lastTokenType == TokenType.Outer)
						ReadNextToken();
					AssertTokenType(TokenType.Join);
					joinType = TableJoin.JoinType.RightOuter;
				} else {
					AssertTokenType(TokenType.Join);
					joinType = TableJoin.JoinType.Inner;
				}
				ReadNextToken();
				result = (TableJoin)ParseTableReference(false, new TableJoin(session, leftReference, null, joinType, null));
				if (joinType != TableJoin.JoinType.Cross) {
					SkipToken(TokenType.On);
					result.SetJoinCondition(ParseSearchCondition());
				}
				leftReference = result;
			} while (this.lastTokenType == TokenType.Cross || this.lastTokenType == TokenType.Inner || this.lastTokenType == TokenType.Left || this.lastTokenType == TokenType.Right || this.lastTokenType == TokenType.Join);
			return result;
		}


		/// <summary>
		/// A '(' may hold a bracketed join or a derived query. The join reading is tried first with
		/// withJoin forcing ParseTableJoin; an unexpected-token error rewinds to just after the '('
		/// and the text is reparsed as a query expression. "(SELECT * FROM t) x" fails the first
		/// reading at SELECT and succeeds the second.
		/// </summary>
		private TableExpressionNode ParseTableReference(bool withJoin, TableJoin leftJoin) {
			TableExpressionNode result;
			if (this.lastTokenType == TokenType.LeftParenthesis) {
				ReadNextToken();
				this.SaveState();
				try {
					result = ParseTableReference(true, null);
					this.RemoveState();
				} catch (TurboDBUnexpectedTokenError) {
					this.RestoreState();
					result = ParseQueryExpression();
				} catch {
					this.RemoveState();
					throw;
				}
				SkipToken(TokenType.RightParenthesis);
				if (lastTokenType == TokenType.As) SkipToken(TokenType.As);
				// A derived query must be followed by an alias; a bracketed join may have one. A
				// result that is not already a projection is wrapped in a select-all projection so
				// the alias has a node to hold it.
				if (!(result is TableJoin)) AssertTokenType(TokenType.Identifier,
					"The bracketed select statement requires an alias");
				if (lastTokenType == TokenType.Identifier) {
					string alias = lastTokenString;
					ReadNextToken();
					if (!(result is TableProjection)) {
						result = new TableProjection(session, result);
						((TableProjection)result).AddSelectElement(null);
					}
					((TableProjection)result).SetAliasName(alias);
				}
			} else {
				result = ParseTableWithAlias();
			}
			// When called from ParseTableJoin, the parsed reference completes that pending join as
			// its right side.
			if (leftJoin != null) {
				leftJoin.SetRightReference(result);
				result = leftJoin;
			}
			// A join keyword after the reference, or withJoin, continues into a join chain.
			if (withJoin || this.lastTokenType == TokenType.Cross || this.lastTokenType == TokenType.Inner || this.lastTokenType == TokenType.Left || this.lastTokenType == TokenType.Right || this.lastTokenType == TokenType.Join)
				result = ParseTableJoin(result);
			return result;
		}


		/// <summary>
		/// CORRESPONDING BY (columns) gives the list of names; without the clause the result is
		/// null. The initial capacity of 10 does not limit the number of columns.
		/// </summary>
		private List<string> ParseCorrespondingBy() {
			List<string> result;
			if (lastTokenType == TokenType.Corresponding) {
				result = new List<string>(10);
				ReadNextToken();
				SkipToken(TokenType.By);
				SkipToken(TokenType.LeftParenthesis);
				while (true) {
					AssertTokenType(TokenType.Identifier);
					result.Add(lastTokenString);
					ReadNextToken();
					if (lastTokenType == TokenType.RightParenthesis) break;
					SkipToken(TokenType.Comma);
				}
				ReadNextToken();
			} else {
				result = null;
			}
			return result;
		}

	}

	// SqlParser

}
