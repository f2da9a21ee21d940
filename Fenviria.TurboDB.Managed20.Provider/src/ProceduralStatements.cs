/*
 * Builds and runs procedural SQL statements: variable scopes, blocks, DECLARE, SET, WHILE, RETURN,
 * IF and CALL. Each statement first gets Setup, which resolves names against a VariableSet chain
 * and prepares expressions. DoExecute then runs it using the fields that Setup filled in, so Setup
 * must come first. Parameters and locals share the "_Param" range name, and RETURN writes to a
 * "_Result" variable found in that chain. DoExecute returns a row count, or -1 when the statement
 * counts no rows.
 */
using System;
using Fenviria.Utilities;
using System.Collections.Generic;
using TurboDB = Fenviria.TurboDBManaged;

#pragma warning disable 1591

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// One scope of named variables, linked to an enclosing scope; lookups and enumeration visit
	/// this scope before the outer ones.
	/// </summary>
	internal class VariableSet : IFields {
		private VariableSet				outerVariableSet;
		private FieldList				variables = new FieldList();

		public VariableSet(VariableSet outerVariableSet) {
			this.outerVariableSet = outerVariableSet;
		}

		/// <summary>
		/// The duplicate check uses Find, which also searches outer scopes, so reusing a name
		/// already declared in any enclosing scope throws instead of shadowing it. Each variable
		/// gets a fresh data value from its domain.
		/// </summary>
		public void AddVariable(string scopeName, string name, Domain domain) {
			if (Find(scopeName, name) != null)
				throw new TurboDBException("A variable named '{0}.{1}' already exists in this scope.", null, scopeName, name);
			variables.Add(new ValueField(scopeName, name, domain.CreateDataValue()));
		}

		public void AddParameter(string name, Domain domain) {
			AddVariable("_Param", name, domain);
		}

		/// <summary>
		/// Turns a type and size into a domain; a string with precision 0 gets int.MaxValue as its
		/// length, and AutoInc is stored as Integer with the given nullability.
		/// </summary>
		public void AddParameter(string name, TurboDBType type, byte precision, byte scale, bool isNullable) {

			Domain domain;
			switch (type) {
				case TurboDBType.String:
				case TurboDBType.WideString:
					// scale is not used
					if (precision > 0)
						domain = Domain.Domains.GetStringDomain(type, precision, isNullable);
					else
						domain = Domain.Domains.GetStringDomain(type, int.MaxValue, isNullable);
					break;
				case TurboDBType.Enum:
					// An enumeration domain can't be built from the type alone, so this overload
					// refuses Enum.
					throw new TurboDBException("Enumeration parameter needs source column set");
				case TurboDBType.AutoInc:
					domain = Domain.Domains.GetDomain(TurboDBType.Integer, isNullable);
					break;
				default:
					domain = Domain.Domains.GetDomain(type, true);
					break;
			}

			AddParameter(name, domain);
		}

		/// <summary>
		/// Unlike Find, this lookup searches only this scope and not outer ones. Strings are parsed
		/// through the domain, float and decimal are widened to double, and enums become int before
		/// assignment.
		/// </summary>
		public void SetParameterValue(string name, object value) {
			if (value == null)
				throw new TurboDBException("Parameter '{0}' has no value.", null, name);

			Field variable;

			variable = variables.Find("_Param", name);
			if (variable == null)
				throw new TurboDBException(string.Format("Parameter '{0}' not found.", name));

			try {
				if (value is string)
					variable.Domain.CastFromString((string)value, ((ValueField)variable).DataValue);
				else if (value is byte[] && variable.Domain.BaseType == TurboDBType.Blob) {
					
					// The blob holds two zero bytes followed by the array; a 5-byte array gives a
					// 7-byte blob, which is why the capacity is the length plus 2.
					Blob blob = new Blob();
					blob.SetCapacity(((byte[])value).Length + 2);
					blob.Append(new byte[2], 0, 2);
					blob.Append((byte[])value, 0, ((byte[])value).Length);
					variable.Value = blob;
				}
				else if (value is float)
					variable.Value = (double)(float)value;
				else if (value is decimal)
					variable.Value = (double)(decimal)value;
				else if (value is System.Enum)
					variable.Value = (int)value;
				else
					variable.Value = value;
			}
			catch (TurboDBException e) {
				// Conversion failures are rethrown with the parameter name and the value's SQL
				// text, and the original exception is kept as the inner one.
				throw new TurboDBException("Value {0} for parameter '{1}' cannot be set.",
					e, Domain.ObjectSqlText(value), name);
			}
		}

		/// <summary>
		/// This uses Find, so unlike SetParameterValue it also reaches parameters of outer scopes;
		/// a blob is returned as its data bytes, not as the Blob object.
		/// </summary>
		public object GetParameterValue(string name) {
			Field variable;

			variable = Find("_Param", name);
			if (variable == null)
				throw new TurboDBException(string.Format("Parameter '{0}' not found", name));
			else {
				if (variable.Domain.BaseType == TurboDBType.Blob)
					return ((Blob)variable.Value).Data;
				else
					return variable.Value;
			}
		}

		public Field FindParameter(string name) {
			return variables.Find("_Param", name);
		}

		/// <summary>
		/// The innermost match wins: if both this scope and its outer scope hold "_Param.x", this
		/// scope's field is returned.
		/// </summary>
		public Field Find(string rangeName, string name) {
			Field result = variables.Find(rangeName, name);
			if (result == null && outerVariableSet != null)
				result = outerVariableSet.Find(rangeName, name);
			return result;
		}

		// IFields interface

		IEnumerator<Field> IEnumerable<Field>.GetEnumerator() {
			Field field;

			// This scope's variables come first, then the outer set's, which recurses further out,
			// so the outermost scope's fields come last.
			foreach (Field item in variables) {
				field = item;
				yield return field;
			}

			if (outerVariableSet != null)
				foreach (Field item in outerVariableSet) {
					field = item;
					yield return field;
				}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			Field field;

			foreach (Field item in variables) {
				field = item;
				yield return field;
			}

			if (outerVariableSet != null)
				foreach (Field item in outerVariableSet) {
					field = item;
					yield return field;
				}
		}
	}

	/// <summary>
	/// A BEGIN…END list of statements with its own variable scope, linked to the parent block's
	/// scope when one is given.
	/// </summary>
	internal class BlockStatement : Statement {
		private BlockStatement			parent;
		private VariableSet				variables;
		private List<Statement>			statements = new List<Statement>();

		internal BlockStatement(LocalSession session, BlockStatement parent)
			: base(session) {
			this.parent = parent;
			// A top-level block (parent null) gets a scope with no outer set.
			VariableSet parentVariables = parent == null ? null : parent.variables;
			variables = new VariableSet(parentVariables);
		}

		public void AddStatement(Statement statement) {
			statements.Add(statement);
		}

		public IEnumerable<Statement> Statements {
			get { foreach (Statement statement in statements) yield return statement; }
		}

		public VariableSet Parameters {
			get { return variables; }
		}

		internal override IEnumerable<ICursor> ResultSets {
			get { foreach (Statement item in statements) foreach (ICursor cursor in item.ResultSets) yield return cursor; }
		}

		internal override string SqlText {
			get {
				System.Text.StringBuilder result = new System.Text.StringBuilder("BEGIN\r\n");
				foreach (Statement statement in statements) {
					result.Append("\t");
					result.Append(statement.SqlText);
					result.Append("\r\n");
				}
				result.Append("END");
				return result.ToString();
			}
		}

		#region Overrides of Statement

		/// <summary>
		/// The passed-in set is ignored; the children are set up against this block's own scope, so
		/// names resolve only through the chain of parent blocks fixed at construction.
		/// </summary>
		internal override void Setup(VariableSet variables) {
			base.Setup(null);
			foreach (Statement statement in statements)
				statement.Setup(this.variables);
		}

		/// <summary>
		/// Only non-negative counts are added: children returning 3, -1 and 2 give 5. An empty
		/// block returns 0, while a loop that never runs returns -1.
		/// </summary>
		internal override int DoExecute() {
			int result = 0;
			int statementResult;

			foreach (Statement statement in statements) {
				statementResult = statement.DoExecute();
				if (statementResult >= 0)
					result += statementResult;
			}
			return result;
		}

		internal override void AddLockRequests(ILockClient lockClient) {
			foreach (Statement statement in statements)
				statement.AddLockRequests(lockClient);
		}

		/// <summary>
		/// After disposal the statement list is null, so the block can't be run or disposed again.
		/// </summary>
		public override void Dispose() {
			foreach (Statement statement in statements)
				statement.Dispose();
			statements.Clear();
			statements = null;
			base.Dispose();
		}

		#endregion
	}

	internal class DeclareLocalVariableStatement : Statement {
		private string				name;
		private Domain				domain;

		private Field				variable;

		public DeclareLocalVariableStatement(LocalSession session, string name, Domain domain)
			: base(session) {
			this.name = name;
			this.domain = domain;
		}

		#region Overrides of Statement

		internal override string SqlText {
			get { return "DECLARE :" + name + " " + domain.SqlText + ";"; }
		}

		/// <summary>
		/// The variable goes into the scope handed to Setup, which inside a block is the block's
		/// own scope. Setting up twice against the same scope throws, because the name is then
		/// taken.
		/// </summary>
		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			variables.AddVariable("_Param", name, domain);
			variable = variables.Find("_Param", name);
		}

		/// <summary>
		/// Each execution resets the variable to null; a declaration reports no row count.
		/// </summary>
		internal override int DoExecute() {
			variable.SetToDBNull();
			return -1;
		}

		#endregion
	}

	internal class SetStatement : Statement {
		private string				variableName;
		private Expression			expression;
		private Field				variable;

		public SetStatement(LocalSession session, string variableName, Expression expression)
			: base(session) {
			this.variableName = variableName;
			this.expression = expression;
		}

		#region Overrides of Statement

		internal override string SqlText {
			get { return "SET :" + variableName + " = " + expression.SqlText + ";"; }
		}

		/// <summary>
		/// The target must already exist in the chain, and the expression's type is checked once
		/// here rather than on each execution.
		/// </summary>
		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			variable = variables.Find("_Param", variableName);
			if (variable == null)
				throw new TurboDBException("Variable or parameter '{0}' not found.", null, variableName);
			expression.Prepare(null, variables, session);
			if (!expression.Value.Domain.CanConvertTo(variable.Domain))
				throw new TurboDBTypeMismatchException(variable.Domain, expression.Value.Domain);
		}

		internal override int DoExecute() {
			expression.Calculate();
			variable.Assign(expression.Value, false);
			return -1;
		}

		internal override void AddLockRequests(ILockClient lockClient) {
		}

		#endregion

	}

	/// <summary>
	/// A loop that runs its inner statement while the condition is True.
	/// </summary>
	internal class WhileStatement : Statement {
		private SearchCondition			condition;
		private Statement				innerStatement;

		public WhileStatement(LocalSession session, SearchCondition condition, Statement innerStatement)
			: base(session) {
			this.condition = condition;
			this.innerStatement = innerStatement;
		}

		#region Overrides of Statement

		internal override string SqlText {
			get { return "WHILE " + condition.SqlText + "\r\n" + innerStatement.SqlText; }
		}

		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			condition.Prepare(null, variables, session);
			innerStatement.Setup(variables);
		}

		internal override int DoExecute() {
			// Starts at -1, so a loop that executes row-counting statements reports their total;
			// with no counts it stays -1.
			int result = -1;
			int statementResult;

			// Only True keeps the loop going; False and any other logical value end it.
			while (condition.Evaluate() == LogicalValue.True) {
				statementResult = innerStatement.DoExecute();
				// Counts of -1, 4 and -1 over three passes give 4.
				if (statementResult >= 0)
					result = (result < 0 ? 0 : result) + statementResult;
			}
			return result;
		}

		internal override void AddLockRequests(ILockClient lockClient) {
			innerStatement.AddLockRequests(lockClient);
		}

		#endregion
	}

	internal class ReturnStatement : Statement {
		private Expression expression;
		private Field resultVariable;

		public ReturnStatement(LocalSession session, Expression expression)
			: base(session) {
			this.expression = expression;
		}

		#region Overrides of Statement

		internal override string SqlText {
			get { return "RETURN " + expression.SqlText; }
		}

		/// <summary>
		/// The scope chain must already hold a "_Result" variable; outside such a scope Setup
		/// throws.
		/// </summary>
		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			expression.Prepare(null, variables, session);
			resultVariable = variables.Find("_Param", "_Result");
			if (resultVariable == null)
				throw new TurboDBException("RETURN can only be called within functions.");
		}

		/// <summary>
		/// The value is stored in "_Result" and -1 is returned; BlockStatement.DoExecute ignores
		/// that result and goes on with the statements after RETURN.
		/// </summary>
		internal override int DoExecute() {
			expression.Calculate();
			resultVariable.Assign(expression.Value, false);
			return -1;
		}

		internal override void AddLockRequests(ILockClient lockClient) {
		}

		#endregion
	}

	internal class ConditionalStatement : Statement {
		private SearchCondition			condition;
		private Statement				ifStatement;
		private Statement				elseStatement;
		private Statement				executedStatement;

		#region Constructors (1) 

		public ConditionalStatement(LocalSession session, SearchCondition condition, Statement ifStatement, Statement elseStatement)
			: base(session) {
			if (condition == null) throw new ArgumentNullException("condition");
			if (ifStatement == null) throw new ArgumentNullException("ifStatement");

			this.condition = condition;
			this.ifStatement = ifStatement;
			this.elseStatement = elseStatement;
		}

		#endregion Constructors 

		#region Properties (2) 

		/// <summary>
		/// Only the branch that ran last reports result sets; before the first execution, or when
		/// the condition failed and there is no ELSE, there are none.
		/// </summary>
		internal override IEnumerable<ICursor> ResultSets {
			get {
				if (executedStatement != null)
					foreach (ICursor cursor in executedStatement.ResultSets)
						yield return cursor;
			}
		}

		internal override string SqlText {
			get {
				string result = "IF " + condition.SqlText + " THEN " + ifStatement.SqlText;
				if (elseStatement != null)
					result += " ELSE " + elseStatement.SqlText;
				return result;
			}
		}

		#endregion Properties 

		#region Methods (3) 

		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			condition.Prepare(null, variables, session);
			ifStatement.Setup(variables);
			if (elseStatement != null)
				elseStatement.Setup(variables);
		}

		/// <summary>
		/// The branch's own row count is discarded, so an IF always reports -1.
		/// </summary>
		internal override int DoExecute() {
			if (condition.Evaluate() == LogicalValue.True) {
				ifStatement.DoExecute();
				executedStatement = ifStatement;
			}
			else if (elseStatement != null) {
				elseStatement.DoExecute();
				executedStatement = elseStatement;
			}
			else
				executedStatement = null;
			return -1;
		}

		/// <summary>
		/// Lock requests are gathered from both branches, since the condition's outcome isn't known
		/// until execution.
		/// </summary>
		internal override void AddLockRequests(ILockClient lockClient) {
			ifStatement.AddLockRequests(lockClient);
			if (elseStatement != null)
				elseStatement.AddLockRequests(lockClient);
		}

		#endregion Methods 
		/// <summary>
		/// Both branches are disposed and the condition is unprepared, so the statement can't be
		/// run again.
		/// </summary>
		public override void Dispose() {
			ifStatement.Dispose();
			ifStatement = null;
			if (elseStatement != null) {
				elseStatement.Dispose();
				elseStatement = null;
			}
			condition.Unprepare();
			condition = null;
			base.Dispose();
		}
	}

	/// <summary>
	/// Runs a routine as a scalar function for its effects; arguments must be added before Setup
	/// prepares the function.
	/// </summary>
	internal class CallStatement : Statement {
		private RoutineInfo routineInfo;
		private ScalarFunction function;

		public CallStatement(LocalSession session, RoutineInfo routineInfo)
			: base(session) {
			this.routineInfo = routineInfo;
			this.function = new ScalarFunction(routineInfo);
		}

		public void AddArgument(Expression expression) {
			function.AddArgument(expression);
		}

		internal override string SqlText {
			get { return "CALL " + function.SqlText; }
		}

		/// <summary>
		/// Result sets come from the routine's block statement only when the routine is a
		/// UserSqlFunctionInfo; for other routines there are none.
		/// </summary>
		internal override IEnumerable<ICursor> ResultSets {
			get {
				if (routineInfo is UserSqlFunctionInfo)
					foreach (ICursor cursor in ((UserSqlFunctionInfo)routineInfo).BlockStatement.ResultSets)
						yield return cursor;
			}
		}

		internal override void Setup(VariableSet variables) {
			base.Setup(variables);
			function.Prepare(null, variables, session);
		}

		/// <summary>
		/// The function's return value is calculated and then dropped; a CALL reports no row count.
		/// </summary>
		internal override int DoExecute() {
			function.Calculate();
			return -1;
		}

		internal override void AddLockRequests(ILockClient lockClient) {
		}

		/// <summary>
		/// Unpreparing releases the function's preparation; the function is then cleared, so the
		/// statement can't be run again.
		/// </summary>
		public override void Dispose() {
			function.Unprepare();
			function = null;
			base.Dispose();
		}
	}

} // namespace
