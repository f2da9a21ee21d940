/*
 * These statements change or read table rows, and one defines a stored routine. ModifyingStatement
 * binds an accessor for the table named by SetTableName in Setup and adds that accessor's fields
 * to the statement context, so INSERT, UPDATE and DELETE prepare their expressions against the
 * table's columns. The call order is SetTableName, then Setup, then AddLockRequests and DoExecute,
 * because the lock and execution code reads the accessor that Setup creates. Query only prepares a
 * table expression and hands it out as a result set. CreateRoutineStatement stores a routine
 * definition row in sys_UserRoutines and registers the routine in the catalog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

	internal abstract class ModifyingStatement : DataStatement
	{
		/* the DB engine supports mods only on one table/cursor at a time */

		internal ModifyingStatement(LocalSession session)
			: base(session)
		{
		}

		internal string TableName
		{
			get
			{
				return tableName;
			}
		}

		/// <summary>
		/// Returns the accessor created in Setup, so it is only usable after Setup has run.
		/// </summary>
		internal Accessor Accessor
		{
			get
			{
				return accessors.PrimaryAccessor;
			}
		}

		internal override void Setup(VariableSet variables)
		{
			// Fails here when the name set through SetTableName does not resolve to a table,
			// before any accessor is built.
			Table table = session.GetTable(tableName);
			if (table == null)
				throw new TurboDBException("Table '{0}' is not available.", null, tableName);

			this.accessors = new AccessorSet();
			this.accessors.AddAccessor(new Accessor(table, null, "ModifyingStatementAccessor"));
			// Adding each accessor field makes the table's columns available to expressions
			// prepared against the context; InsertStatement reads target fields from it by column
			// index.
			foreach (Field f in this.accessors.PrimaryAccessor.Fields)
				context.Add(f);
		}

		internal void SetTableName(string tableName)
		{
			this.tableName = tableName;
		}

		#region Fields
		private string tableName;
		#endregion
	}
	
	
	internal class InsertStatement : ModifyingStatement
	{
		internal InsertStatement(LocalSession session)
			: base(session)
		{
			columnNames = new List<string>();
			values = new List<object>();
		}

		internal override string SqlText
		{
			get
			{
				StringBuilder sb = new StringBuilder("INSERT INTO ");
				sb.Append(base.TableName);
				// The column list is written only when one was given; without it the text is
				// INSERT INTO t followed by VALUES(...) or by the source query's text.
				if (columnNames.Count > 0)
				{
					sb.Append(" (");
					sb.Append(GetColumnsText());
					sb.Append(')');
				}
				if (sourceQuery == null)
				{
					sb.Append(" VALUES(");
					sb.Append(GetValuesText());
					sb.Append(')');
				}
				else
					sb.Append(sourceQuery.SqlText);

				return sb.ToString();
			}
		}

		internal void AddColumn(string name)
		{
			columnNames.Add(name);
		}

		internal void AddValue(Expression value)
		{
			values.Add(value);
		}

		internal void SetSourceQuery(TableExpressionNode sourceQuery)
		{
			this.sourceQuery = sourceQuery;
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);

			// map column names to column indexes
			this.columnIndexes = new List<int>(Accessor.Table.ColumnCount);
			// Without a column list all columns that are not read-only are filled, in definition
			// order. DEFAULT VALUES, which has neither columns nor values, fills none.
			if (columnNames.Count == 0 && (values.Count > 0 || sourceQuery != null))
			{
				// Example: for columns A (read-only), B and C, VALUES(1, 2) maps to B's and C's
				// indexes in that order, so 1 goes to B and 2 to C.
				foreach (ColumnDefinition cdef in Accessor.Table.ColumnDefinitions)
					if (!cdef.IsReadOnly)
						columnIndexes.Add(cdef.ColumnIndex);
			}
			else
				for (int i = 0; i < columnNames.Count; ++i)
				{
					// With a column list, columnIndexes follows the list's order, not the table's:
					// (C, B) VALUES(1, 2) puts 1 in C and 2 in B. An unknown name stops Setup.
					ColumnDefinition cdef = Accessor.Table.ColumnDefinitions.FindColumn(columnNames[i]);
					if (cdef == null) throw new TurboDBException(string.Format("Unknown column '{0}'", columnNames[i]));
					columnIndexes.Add(cdef.ColumnIndex);
				}

			// prepare for INSERT of a single row
			if (sourceQuery == null)
			{
				// Values pair with target columns by position, so the counts must match; the
				// message gives the writable column count when no list was given, and both lists
				// when one was.
				if (this.values.Count != columnIndexes.Count)
				{
					if (columnNames.Count == 0)
						throw new TurboDBException("Table '{0}' has {1} writable columns but {2} values are given in '{3}'",
							null, TableName, this.columnIndexes.Count, values.Count, GetValuesText());
					else
						throw new TurboDBException("Number of columns in '{0}' must equal number of values in '{1}' in update statement", 
							null, GetColumnsText(), GetValuesText());
				}

				// check the types of value expressions
				for (int i = 0; i < values.Count; ++i)
				{
					Expression value = (Expression)values[i];
					// Each value is prepared before its Domain is read, because that domain is
					// compared with the target field's domain right after.
					value.Prepare(this.context, variables, session);
					Field targetField = this.context[columnIndexes[i]];
					// If the value's domain cannot convert to the column's, TryForceDomain is
					// tried and the value is prepared again to reflect the forced domain; a type
					// mismatch is thrown only when forcing fails.
					if (!value.Domain.CanConvertTo(targetField.Domain))
					{
						// try forcing it
						if (value.TryForceDomain(targetField.Domain))
							value.Prepare(this.context, variables, session);
						else
							throw new TurboDBTypeMismatchException(targetField.Domain, value.Domain);
					}
				}
			}
			else
			{
				// prepare for INSERT SELECT (source query)
				sourceQuery.Prepare(variables, null, null);
				// For INSERT SELECT the query is prepared now so its column count is known; source
				// columns map to target columns by position, as single values do.
				if (sourceQuery.ColumnCount != columnIndexes.Count)
					throw new TurboDBException("Number of source columns must equal number of writable destination columns");
			}
		}

		internal override int DoExecute()
		{
			int rowsAffected = 0;
			if (sourceQuery == null)
			{
				// Insert one row
				Accessor.AddNew();		
				try
				{
					// Each value expression is calculated just before its field is assigned. With
					// DEFAULT VALUES columnIndexes is empty, so nothing is assigned, the row is
					// posted as AddNew left it, and rowsAffected is 1.
					for (int i = 0; i < columnIndexes.Count; ++i)
					{
						((Expression)values[i]).Calculate();
						Accessor.Fields[columnIndexes[i]].Assign(((Expression)values[i]).Value, false);
					}
					Accessor.Post();
					++rowsAffected;
				}
				catch (Exception)
				{
					// Any failure while filling or posting discards the pending row with CancelNew
					// before rethrowing, so the accessor is not left holding a half-filled new
					// row.
					Accessor.CancelNew();
					throw;
				}
				session.MayCommitChanges();
			}
			else
			{
				// Insert one row for each row in the source TableExpressionNode
				// note: we don't need to handle lct any different in insert_select
				bool ok = sourceQuery.MoveFirst();
				// The source query is walked from MoveFirst until MoveNext returns false; an empty
				// source posts no rows and the method returns 0.
				while (ok)
				{
					Accessor.AddNew();
					try
					{
						for (int i = 0; i < columnIndexes.Count; ++i)
						{
							// Source field i goes to target column columnIndexes[i], matching the
							// positional count check in Setup.
							Accessor.Fields[columnIndexes[i]].Assign(sourceQuery.Fields[i], false);
						}
						Accessor.Post();
						++rowsAffected;
					}
					catch (Exception)
					{
						Accessor.CancelNew();
						throw;
					}
					// MayCommitChanges runs after every posted row here, but only once in the
					// single-row path.
					session.MayCommitChanges();
					ok = sourceQuery.MoveNext();
				}
			}
			return rowsAffected;
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			lockClient.AddLockRequest(session.GetTable(TableName).Locker, LockType.Writing);
		}

		protected string GetColumnsText()
		{
			StringBuilder sb = new StringBuilder("");
			foreach (string column in columnNames)
			{
				sb.Append(column);
				sb.Append(", ");
			}
			// Each name is appended with a trailing ", " and the last two characters are cut, so
			// the names A and B yield "A, B".
			sb.Remove(sb.Length-2, 2);
			return sb.ToString();
		}

		protected string GetValuesText()
		{
			StringBuilder sb = new StringBuilder();
			foreach (Expression value in values)
			{
				sb.Append(value.SqlText);
				sb.Append(", ");
			}
			// Same joining as GetColumnsText, using each expression's SQL text.
			sb.Remove(sb.Length-2, 2);
			return sb.ToString();
		}

		#region Fields
		private List<string> columnNames;
		private List<int> columnIndexes;
		private List<object> values;
		private TableExpressionNode sourceQuery;
		#endregion
	}
	
	
	internal class UpdateStatement : ModifyingStatement
	{
		internal UpdateStatement(LocalSession session)
			: base(session)
		{
			this.assignments = new List<Assignment>(20);
		}

		internal override string SqlText
		{
			get
			{
				string sql = "UPDATE " + TableName + " SET ";
				foreach (Assignment ua in assignments)
				{
					sql += ua.SqlText + ", ";
				}
				// Cuts the trailing ", " after the last assignment before the optional WHERE
				// clause is appended.
				sql = sql.Substring(0, sql.Length - 2);
				if (searchCondition != null)
				{
					sql += " WHERE " + searchCondition.SqlText;
				}
				return sql;
			}
		}

		internal void AddAssignment(Assignment assignment)
		{
			assignments.Add(assignment);
		}

		internal void SetSearchCondition(SearchCondition searchCondition)
		{
			this.searchCondition = searchCondition;
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
			foreach (Assignment assignment in assignments)
			{
				// Assignments and the WHERE condition are prepared against the context filled by
				// the base Setup, so they resolve the updated table's columns.
				assignment.Prepare(this.context, variables, this.session);
			}
			if (searchCondition != null)
			{
				searchCondition.Prepare(this.context, variables, this.session);
			}
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
			
			// locking
			Table updatedTable = accessors.PrimaryAccessor.Table;
			// The updated table gets a write lock; tables read by the WHERE condition are
			// collected by TableCollectVisitor with read locks.
			lockClient.AddLockRequest(updatedTable.Locker, LockType.Writing);

			// add the where clause to the search list - we may read from the table
			if (searchCondition != null) searchCondition.Traverse(new TableCollectVisitor(lockClient, LockType.Reading));

			// enforce ON [DELETE|UPDATE] RESTRICT clause of any FK that references the table I'm updating
			foreach (Table table in session.MainCatalog.Tables)
			{
				// Every foreign key of every catalog table whose parent is the updated table is
				// examined. If it has an update action, the action's statements add their own lock
				// requests; otherwise the child table is read-locked so it can be checked for rows
				// that refer to updated key values.
				foreach (ForeignKey fk in table.ForeignKeys)
				{
					if (object.ReferenceEquals(fk.ParentTable, updatedTable))
					{
						if (fk.UpdateActionStatement != null)
						{
							// An invalid foreign key with an update action stops lock collection
							// with an error.
							if (!fk.IsValid) throw new TurboDBException("The foreign key '{0}' is invalid.", null, fk.Name);
							foreach (Statement sstmt in fk.UpdateActionStatement.Statements)
							{
								sstmt.AddLockRequests(lockClient);
							}
						}
						else
						{
							// must check all rows to check if updated value exists as key in foreign table
							lockClient.AddLockRequest(table.Locker, LockType.Reading);
						}
					}
				}
			}
		}

		internal override int DoExecute()
		{
			int rowsAffected = 0;
			// Rows are visited through the filtered primary accessor, from MoveFirst until
			// MoveNext returns false.
			accessors.PrimaryAccessor.SetFilter(searchCondition);
			bool ok = accessors.PrimaryAccessor.MoveFirst();
			while (ok)
			{
				// Each row is put into edit mode, all assignments run against it and it is posted;
				// on any failure the edit is cancelled and the exception rethrown, which ends the
				// loop.
				accessors.PrimaryAccessor.Edit();
				try
				{
					foreach (Assignment assignment in assignments)
						assignment.Execute();
					accessors.PrimaryAccessor.Post();
				}
				catch (Exception)
				{
					accessors.PrimaryAccessor.CancelEdit();
					throw;
				}
				// A row is counted only after its Post succeeds.
				++rowsAffected;
				ok = accessors.PrimaryAccessor.MoveNext();
			}
			// Unlike the insert-select path, MayCommitChanges is called once after all rows.
			session.MayCommitChanges();			
			return rowsAffected;
		}

		#region Fields
		private List<Assignment> assignments;
		private SearchCondition searchCondition;
		#endregion
	}


	internal class DeleteStatement : ModifyingStatement
	{
		internal DeleteStatement(LocalSession session)
			: base(session)
		{ }

		internal override string SqlText
		{
			get
			{
				string sql = "DELETE FROM " + TableName;
				if (searchCondition != null) sql += " WHERE " + searchCondition.SqlText;
				return sql;
			}
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
			if (searchCondition != null)
				searchCondition.Prepare(this.context, variables, this.session);
		}

		internal void SetSearchCondition(SearchCondition searchCondition)
		{
			this.searchCondition = searchCondition;
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);

			// exclusively lock for writing
			Table deletedTable = session.GetTable(TableName);
			// The delete target is write-locked; here the table is looked up by name, while
			// UpdateStatement takes it from the accessor.
			lockClient.AddLockRequest(deletedTable.Locker, LockType.Writing);

			// add the where clause to the search list
			if (searchCondition != null) searchCondition.Traverse(new TableCollectVisitor(lockClient, LockType.Reading));

			// enforce ON [DELETE|UPDATE] RESTRICT clause of any FK that references the table I'm deleting rows from
			foreach (Table table in session.MainCatalog.Tables)
			{
				// For each foreign key whose parent is this table, the delete action's statements
				// add their lock requests; without a delete action the child table is read-locked
				// so it can be checked for rows still referring to deleted keys.
				foreach (ForeignKey fk in table.ForeignKeys)
				{
					if (object.ReferenceEquals(fk.ParentTable, deletedTable))
					{
						if (fk.DeleteActionStatement != null)
						{
							foreach (Statement sstmt in fk.DeleteActionStatement.Statements)
							{
								sstmt.AddLockRequests(lockClient);
							}
						}
						else
						{
							// must check all rows to check if deleted value exists as key in foreign table
							lockClient.AddLockRequest(table.Locker, LockType.Reading);
						}
					}
				}
			}
		}

		internal override int DoExecute()
		{
			int rowsAffected = 0;
			// The filter is set only when a WHERE condition exists; otherwise every row the
			// accessor reaches from MoveFirst is deleted.
			if (searchCondition != null) accessors.PrimaryAccessor.SetFilter(searchCondition);
			bool ok = accessors.PrimaryAccessor.MoveFirst();
			while (ok)
			{
				// delete gives 'true' if cursor position is valid after delete
				ok = accessors.PrimaryAccessor.Delete();
				// No MoveNext is needed because Delete reports whether the cursor is still valid.
				// With three matching rows Delete returns true, true, false, and rowsAffected ends
				// at 3.
				++rowsAffected;
			}
			session.MayCommitChanges();
			return rowsAffected;
		}

		#region Fields
		private SearchCondition searchCondition;
		#endregion
	}
	

	internal class Query : DataStatement
	{
		// this is a SELECT

		#region Construction

		internal Query(LocalSession session, TableExpressionNode tableExpression)
			: base(session)
		{
			// The accessor set stays empty; rows are read through the table expression itself.
			this.accessors = new AccessorSet();
			this.tableExpression = tableExpression;
		}
		#endregion

		internal override string SqlText
		{
			get
			{
				return tableExpression.SqlText;
			}
		}

		internal override void Setup(VariableSet variables)
		{
			base.Setup(variables);

			// need to prepare immediately because select statements return their relation descriptor
			tableExpression.Unprepare();
			// Calling Unprepare before Prepare means a repeated Setup rebuilds the preparation
			// instead of keeping an earlier one.
			tableExpression.Prepare(variables, null, null);
		}

		/// <summary>
		/// Asserts that each TableAccess node in the expression tree is still validly prepared;
		/// Perform returns true for every node.
		/// </summary>
		class PreparationValidVisitor : ITableExpressionVisitor
		{
			public bool Perform(TableExpressionNode tableExpression)
			{
				if (tableExpression is TableAccess)
				{
					((TableAccess)tableExpression).AssertPreparationValid();
				}
				return true;
			}
		}

		internal override IEnumerable<ICursor> ResultSets
		{
			get
			{
				// The prepared table expression itself is the only result set.
				yield return tableExpression;
			}
		}

		internal override void AddLockRequests(ILockClient lockClient)
		{
			base.AddLockRequests(lockClient);
		}

		internal override int DoExecute()
		{
			// Execution does no data work: it only checks preparation, and rows are fetched
			// through the result set; -1 means no row count.
			tableExpression.Traverse(new Query.PreparationValidVisitor());
			return -1;
		}

		public override void Dispose()
		{
			// The table expression is disposed before the base statement.
			tableExpression.Dispose();
			base.Dispose();
		}

		#region Fields
		private TableExpressionNode tableExpression;
		#endregion
	}

	
	internal class CreateRoutineStatement : DdlStatement
	{
		public enum RoutineType
		{
			Function = 0,
			Procedure = 1,
			Aggregate = 2
		}
	
		public CreateRoutineStatement(LocalSession session, RoutineType type, string functionName)
			: base(session)
		{
			this.type = type;
			this.functionName = functionName;
			this.parameters = new FieldList();
		}
		
		public void AddParameter(string name, Domain domain)
		{
			// Each parameter becomes a ValueField with the given name and a fresh data value of
			// its domain; the order of calls sets the parameter order.
			parameters.Add(new ValueField("_Param", name, domain.CreateDataValue()));
		}
		
		public void SetReturnType(Domain domain)
		{
			resultType = domain;
		}
		
		public void SetStatement(Statement statement)
		{
			// A single statement is wrapped in a new BlockStatement so the routine body is always
			// a block.
			if (statement is BlockStatement)
			{
				this.statement = (BlockStatement)statement;
			}
			else
			{
				BlockStatement block = new BlockStatement(session, null);
				block.AddStatement(statement);
				this.statement = block;
			}
		}

		public void SetExternalMethod(string assemblyName, string className, string methodName)
		{
			// SetStatement must not have been called already; a routine has either a TurboSQL body
			// or a CLR binding.
			if (this.statement != null) throw new TurboDBException("Must not specify CLR code for internal TurboSQL routine '{0}'", null, functionName);
			this.assemblyName = assemblyName;
			this.className = className;
			if (type == RoutineType.Function || type == RoutineType.Procedure)
			{
				if (string.IsNullOrEmpty(methodName)) throw new TurboDBException("TurboSQL external routine '{0}' requires static CLR method name.", null, functionName);
				this.methodName = methodName;
			}
			else if (type == RoutineType.Aggregate)
			{
				// Aggregates bind to a class only; a null methodName makes SqlText write the
				// class-only EXTERNAL NAME form.
				if (methodName != null) throw new TurboDBException("TurboSQL external aggregate '{0}' does not need a CLR method name.", null, functionName);
				// Use fixed methods
				this.methodName = null; 
			}
		}
		
		internal override string SqlText
		{
			get
			{
				StringBuilder sql = new StringBuilder("CREATE ");
				switch (type)
				{
					case RoutineType.Function: sql.Append("FUNCTION "); break;
					case RoutineType.Procedure: sql.Append("PROCEDURE "); break;
					case RoutineType.Aggregate: sql.Append("AGGREGATE "); break;
				}
			    sql.Append(functionName);
			    sql.Append("(");
			    // Parameters are written as ":name type, " and the trailing separator is cut only
			    // if at least one was added, so F with parameter a gives "CREATE FUNCTION F(:a
			    // <type>)".
			    foreach (ValueField vf in parameters)
			    {
			        sql.Append(string.Format(":{0} {1}, ", vf.Name, vf.Domain.SqlText));
			    }
			    if (parameters.Count > 0)
					sql.Remove(sql.Length - 2, 2);
			    sql.Append(")");
			    if (resultType != null)
			        sql.Append(string.Format(" RETURNS {0}", resultType.SqlText));
				// The body text follows what was set: a TurboSQL block, else a class-only external
				// name for aggregates, else class, method and assembly.
				if (statement != null)
				{
					sql.Append(" AS " + statement.SqlText);
				}
				else if (methodName == null)
				{
					sql.Append(string.Format(" AS EXTERNAL NAME [{0}],{1};", className, assemblyName));
				}
				else
				{
					sql.Append(string.Format(" AS EXTERNAL NAME [{0}].{1},{2};",  className, methodName, assemblyName));
				}
			    return sql.ToString();
			}
		}
		
		internal override void Setup(VariableSet variables)
		{
			base.Setup(null);
	
		}
		
		// Execute
		internal override int DoExecute()
		{
            // Ensure function catalog table is created
            Table userRoutinesTable = session.GetTable("sys_UserRoutines");
            if (userRoutinesTable == null)
            {
                // The routines catalog table is created on first use and looked up again, so the
                // accessor below has a table.
                session.MainCatalog.CreateCatalogTable("sys_UserRoutines");
                userRoutinesTable = session.GetTable("sys_UserRoutines");
            }
            try
            {
                Accessor acc = new Accessor(userRoutinesTable, null, null);
                acc.AddNew();
                // Fields by position: 0 holds the name, 1 the return type's SQL text or DB null
                // when none was set, 2 "SQL" or "CLR", and 3 the definition.
                acc.Fields[0].SetString(functionName, false);
                if (resultType == null)
                    acc.Fields[1].SetToDBNull();
                else
                    acc.Fields[1].SetString(resultType.SqlText, false);
                if (statement != null)
                {
                    acc.Fields[2].SetString("SQL", false);
                }
                else
                {
                    acc.Fields[2].SetString("CLR", false);
                }
                // Substring(7) drops the leading "CREATE " (seven characters), so the stored
                // definition starts at FUNCTION, PROCEDURE or AGGREGATE.
                acc.Fields[3].SetString(this.SqlText.Substring(7), false);
                acc.Post();
				// Registration runs only after the row is posted; a failure in either step is
				// rethrown as a TurboDBException with the original as inner exception.
				Register();
            }
            catch (Exception e)
            {
                throw new TurboDBException("Cannot create function '{0}'", e, functionName);
            }
			return -1;
		}

		// Register function
		internal void Register()
		{
            // A routine needs a TurboSQL body or an assembly name from SetExternalMethod; with
            // neither it cannot be registered.
            if (statement == null && assemblyName == null)
                throw new TurboDBException("User defined function '{0}' is not defined", null, functionName);
            TurboDBType[] parameterTypes = new TurboDBType[parameters.Count];
            for (int i = 0; i < parameters.Count; i++)
            {
                parameterTypes[i] = parameters[i].Domain.BaseType;
            }
            // All additions happen between BeginInsert and EndInsert on the catalog's routine
            // list.
            session.MainCatalog.UserRoutines.BeginInsert();
            if (statement != null)
            {
                session.MainCatalog.UserRoutines.AddRoutine(
                    new UserSqlFunctionInfo(functionName, statement, parameters, resultType));
            }
            else
            {
                AssemblyName aname = new AssemblyName();
                aname.CodeBase = "file:///" + Path.GetDirectoryName(session.Location) +
                                     Path.DirectorySeparatorChar + assemblyName + ".dll";
                aname.CodeBase = aname.CodeBase.Replace('\\', '/');
                // Aggregates get the UserClrAggregate wrapper type with the parameter count and
                // base types; functions and procedures bind to the named method with the full
                // parameter list.
                if (type == RoutineType.Aggregate)
                {
					session.MainCatalog.UserRoutines.AddRoutine(
						new UserClrAggregateInfo(functionName, aname, className, typeof(UserClrAggregate), resultType, parameters.Count, parameterTypes));
                }
                else
                {
                    UserClrFunctionInfo ufi = new UserClrFunctionInfo(functionName, aname, className, methodName, parameters, resultType);
                    session.MainCatalog.UserRoutines.AddRoutine(ufi);
                }
            }
            session.MainCatalog.UserRoutines.EndInsert();
		}
		
		#region Fields
		private RoutineType type;
		private string functionName;
		private FieldList parameters;
		private Domain resultType;
        private BlockStatement statement;
		private string assemblyName;
		private string className;
		private string methodName;
		#endregion
	}
}
