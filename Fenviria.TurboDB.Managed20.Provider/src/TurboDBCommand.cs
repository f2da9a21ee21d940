/*
 * Implements an ADO.NET command that turns its text, a table name or a stored-procedure name into
 * an engine Command, binds the provider parameters to it, runs it and copies output values back.
 * Prepare builds that Command, from SqlParser statements for Text and TableDirect or from a
 * CallStatement for StoredProcedure, and takes a reference on it. Unprepare drops the reference;
 * re-preparing, disposing and setting CommandText, CommandType or Connection all go through it.
 * Every execute method funnels into doExecute, which checks the connection and transaction,
 * prepares on demand, pushes parameter values in ExecuteStatement, retries once after a
 * TurboDBObjectUnavailableException and wraps results in a TurboDBDataReader. The prepared flag
 * and the command field change together.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged {
	public class TurboDBCommand : DbCommand, ICloneable {
		private enum ExecutionMode {
			Reader, Scalar, NonQuery
		}

		/// <summary>
		/// Only acts for StoredProcedure commands. It looks the routine up by CommandText in the
		/// session's main catalog and throws TurboDBException when it is missing. Otherwise it
		/// clears the collection and adds one TurboDBParameter per routine parameter, with the
		/// routine parameter's name and its domain's base type. It reads
		/// command.Connection.Session, so a connection must be set.
		/// </summary>
		public static void DeriveParameters(TurboDBCommand command) {
			if (command.CommandType == CommandType.StoredProcedure) {
				RoutineInfo ri = command.Connection.Session.MainCatalog.UserRoutines.FindRoutine(command.CommandText, null);
				if (ri == null) {
					throw new TurboDBException("Procedure '{0}' not found.", (Exception)null, new object[]{command.CommandText});
				}
				if (ri != null) {
					command.Parameters.Clear();
					foreach (ParameterInfo pi in ri.parameterInfos) {
						command.Parameters.Add(new TurboDBParameter(pi.Name, pi.Domain.BaseType, true));
					}
				}

			}
		}

		#region Construction 

		/// <summary>
		/// No connection is set, so Connection must be assigned before executing, since doExecute
		/// reads connection.State.
		/// </summary>
		public TurboDBCommand() {
			commandType = CommandType.Text;
			commandText = "";
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}

		/// <summary>
		/// The new collection holds the same TurboDBParameter objects, so a value set on one
		/// command's parameter is seen by the other. The prepared state and transaction are not
		/// copied, so the copy prepares on its first execution. While the connection has a current
		/// transaction, the copy fails in doExecute until Transaction is set.
		/// </summary>
		public TurboDBCommand(TurboDBCommand source) {
			connection = source.connection;
			commandType = source.commandType;
			commandText = source.commandText;
			updateRowSource = source.UpdatedRowSource;
			commandTimeout = source.commandTimeout;
			parameters = new TurboDBParameterCollection(source.parameters);
		}

		public TurboDBCommand(TurboDBConnection connection) {
			this.connection = connection;
			commandType = CommandType.Text;
			commandText = "";
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}

		public TurboDBCommand(string commandText, TurboDBConnection connection) {
			this.connection = connection;
			commandType = CommandType.Text;
			this.commandText = commandText;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}

		public TurboDBCommand(string commandText, TurboDBConnection connection, CommandType commandType) {
			this.connection = connection;
			this.commandType = commandType;
			this.commandText = commandText;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}

		#endregion

		#region New Members 

		public TurboDBDataReader ExecuteReader(CommandBehavior behavior) {
			return (TurboDBDataReader)doExecute(ExecutionMode.Reader, behavior);
		}

		public TurboDBDataReader ExecuteReader() {
			return ExecuteReader(CommandBehavior.Default);
		}

		// DbCommand abstract implementations

		public override void Cancel() {
		}

		/// <summary>
		/// Parses the command and sets up its statements and parameters.
		/// </summary>
		public override void Prepare() {
			// The command needs an open connection, because parsing and table lookups go through
			// connection.Session.
			if (connection == null || connection.State != ConnectionState.Open) {
				throw new TurboDBException("Connection not available or not open");
			}

			// Re-preparing first releases the previous engine Command, so its reference count
			// stays balanced.
			if (prepared) {
				Unprepare();
			}

			switch (commandType) {
				case CommandType.TableDirect:
				case CommandType.Text:
					SqlParser parser = new SqlParser(connection.Session);
					if (commandType == CommandType.Text) {
						parser.InitParsing(commandText);
					} else {
						// TableDirect treats the text as a table name; for example "Orders"
						// becomes "SELECT * FROM [Orders]".
						parser.InitParsing(string.Format("SELECT * FROM [{0}]", commandText));
					}
					Command c = new Command(connection.Session);
					// Statements are parsed until the end of input, so a text with several
					// statements becomes one Command with several statements.
					while (!parser.IsEoI) {
						c.AddStatement(parser.ParseStatement(null));
					}
					// now add the parameters in order
					foreach (TurboDBParameter tcp in parameters) {
						// Only Input and InputOutput parameters are declared on the engine Command
						// here, in collection order.
						if (tcp.Direction == ParameterDirection.Input || tcp.Direction == ParameterDirection.InputOutput) {
							Domain dom = null;
							// A parameter takes the exact domain of the target column only when it
							// is not Int32, has a SourceColumn, the command has a modifying
							// statement, and that statement's table exists and has the column. In
							// every other case it is declared from TurboDBType, Precision and
							// Scale.
							if (tcp.DbType != DbType.Int32 && !string.IsNullOrEmpty(tcp.SourceColumn) && c.GetModifyingStatement() != null) {
								Table table = connection.Session.GetTable(c.GetModifyingStatement().TableName);
								ColumnDefinition cd = null;
								if (table != null) {
									cd = table.ColumnDefinitions.FindColumn(tcp.SourceColumn);
								}
								if (cd != null) {
									dom = cd.Domain;
								}
							}
							// A leading ':' or '@' is dropped, so "@id" and ":id" both bind as
							// "id".
							string name = (tcp.ParameterName.StartsWith(":") || tcp.ParameterName.StartsWith("@")) ? tcp.ParameterName.Substring(1, tcp.ParameterName.Length - 1) : tcp.ParameterName;
							if (dom != null) {
								c.Parameters.AddParameter(name, dom);
							} else {
								c.Parameters.AddParameter(name, tcp.TurboDBType, tcp.Precision, tcp.Scale, true);
							}
						}
					}
					// IncRefCount is balanced by the DecRefCount in Unprepare.
					c.Setup(null);
					command = c;
					command.IncRefCount();
					prepared = true;
					break;
				case CommandType.StoredProcedure:
					// Any failure while building the call is rethrown unchanged after Unprepare.
					try {
						RoutineInfo ri = connection.Session.MainCatalog.UserRoutines.FindRoutine(commandText, null);
						if (ri == null) {
							throw new TurboDBException("Procedure '{0}' not found.", (Exception)null, new object[]{CommandText});
						}

						// An empty parameter collection is filled from the routine's own parameter
						// list.
						if (Parameters.Count < 1) {
							DeriveParameters(this);
						}

						// Every parameter, whatever its direction, is declared on the command with
						// precision and scale 0. It is also passed to the call as a "_Param"
						// column reference, so arguments follow the collection's order.
						CallStatement cs = new CallStatement(connection.Session, ri);
						command = new Command(connection.Session);
						command.AddStatement(cs);
						foreach (TurboDBParameter p in parameters) {
							// The ':' or '@' prefix is stripped here, as in the Text path.
							string name = (p.ParameterName.StartsWith(":") || p.ParameterName.StartsWith("@")) ? p.ParameterName.Substring(1, p.ParameterName.Length - 1) : p.ParameterName;
							command.Parameters.AddParameter(name, p.TurboDBType, 0, 0, p.IsNullable);
							cs.AddArgument(Expression.CreateColumnReferenceExpression("_Param", name, false));
						}
						command.Setup(null);
						command.IncRefCount();
						prepared = true;
					}
					catch(Exception) {
						Unprepare();
						throw;
					}
					break;
				default:
					// CommandType defines only the three handled values, so only a value cast from
					// an undefined number reaches this branch.
					throw new InvalidOperationException("The command type " + commandType.ToString() + " is not supported.");
			}
		}

		public override CommandType CommandType {
			get { 
				return commandType; 
			}
			// Changing the type drops any prepared Command, so the next execution prepares again
			// with the new type.
			set {
				Unprepare();
				commandType = value;
			}
		}

		public override object ExecuteScalar() {
			return doExecute(ExecutionMode.Scalar, CommandBehavior.Default);
		}

		public override int ExecuteNonQuery() {
			// In NonQuery mode doExecute returns the count from command.Execute.
			return (int)doExecute(ExecutionMode.NonQuery, CommandBehavior.Default);
		}

		public override int CommandTimeout {
			get { return commandTimeout; }
			set { commandTimeout = value;	}
		}

		public override UpdateRowSource UpdatedRowSource {
			get { return updateRowSource; }
			set { updateRowSource = value;}
		}

		public override string CommandText {
			get { 
				return commandText;
			}
			set {
				Unprepare();
				commandText = value;
			}
		}

		// protected	

		protected void AssertInvariants() {
		}

		// clone
		public object Clone() {
			return new TurboDBCommand(this);
		}
		#endregion
		#region PUBLIC INTERFACE TO ABOVE
		protected override DbParameter CreateDbParameter() {
			return new TurboDBParameter();
		}

		protected override DbConnection DbConnection {
			get { return connection; }
			// Routed through Connection so that a prepared command is released. A connection of
			// another provider fails the cast.
			set { Connection = (TurboDBConnection)value; }
		}

		public TurboDBConnection Connection {
			get { return connection; }
			set {
				if (prepared) {
					Unprepare();
				}
				connection = value;
			}
		}

		protected override DbParameterCollection DbParameterCollection {
			get { return parameters; }
		}

		public TurboDBParameterCollection Parameters {
			get { return parameters; }
		}

		protected override DbTransaction DbTransaction {
			get { return transaction; }
			set { 
				// A transaction is accepted only if it is null, no connection is set yet, or it is
				// the connection's current transaction. doExecute checks the match again at run
				// time.
				if (value != null && connection != null && value != connection.CurrentTransaction) {
					throw new InvalidOperationException("TurboDB supports only one running transaction per connection.");
				}
				transaction = (TurboDBTransaction)value;
			}
		}

		protected override void Dispose(bool disposing) {
			// Releases this command's reference on the engine Command. Readers created earlier
			// took their own reference.
			Unprepare();
			base.Dispose(disposing);
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
			return ExecuteReader(behavior);
		}

		private bool designTimeVisible = true;

		/// <summary>
		/// Shared path of ExecuteReader, ExecuteScalar and ExecuteNonQuery. It returns a reader,
		/// the first value or the affected count, depending on executionMode.
		/// </summary>
		private object doExecute(ExecutionMode executionMode, CommandBehavior behavior) {
			AssertInvariants();
			if (connection.State != ConnectionState.Open) {
				throw new InvalidOperationException("Connection is not open");
			}
			// Both values must be the same object; when both are null the check passes.
			if (transaction != connection.CurrentTransaction) {
				throw new InvalidOperationException("Command must be executed within the connection's current transaction.");
			}

			// Check whether the command may be out of sync because of an DDL operation by a different request
			if (prepared && command.IsDisposed) {
				// A prepared command whose engine Command has been disposed is dropped here and
				// rebuilt by the Prepare below.
				Unprepare();
			}
			if (!prepared) {
				Prepare();
			}
			// Unprepare and prepare the statement and then try again, just in case the schema changed and the previous statement is out of sync
			object retVal;

			// With SchemaOnly nothing is executed, so the reader wraps a prepared but unrun
			// Command and RecordsAffected reports -1.
			int affectedRecords = -1;
			if ((behavior & CommandBehavior.SchemaOnly) != CommandBehavior.SchemaOnly) {
				try {
					affectedRecords = ExecuteStatement();
				} catch (TurboDBObjectUnavailableException) {
					// Retries only once; a second TurboDBObjectUnavailableException propagates to
					// the caller.
					Unprepare();
					Prepare();
					affectedRecords = ExecuteStatement();
				}
			}

			switch (executionMode) {
				case ExecutionMode.Reader:
					// With CloseConnection the reader receives the connection, and its Close also
					// closes the connection.
					retVal = new TurboDBDataReader(command, affectedRecords, 
						((behavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection) ? connection : null);
					break;
				case ExecutionMode.Scalar:
					// Returns the first column of the first row of the first result set, or
					// DBNull.Value when there is no row or result set. Closing the reader releases
					// its reference on the Command.
					TurboDBDataReader reader = new TurboDBDataReader(command, affectedRecords, null);
					if (reader.Read()) {
						retVal = reader.GetValue(0);
					} else {
						retVal = DBNull.Value;
					}
					reader.Close();
					break;
				case ExecutionMode.NonQuery:
					retVal = affectedRecords;
					break;
				default:
					retVal = null;
					break;
			}

			// write out output parameter results
			foreach (TurboDBParameter p in parameters) {
				// Output values are read back by stripped name right after execution, before a
				// returned reader is consumed.
				if (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput) {
					string name = 
						(p.ParameterName.StartsWith(":") || p.ParameterName.StartsWith("@")) ? 
						p.ParameterName.Substring(1, p.ParameterName.Length - 1) : 
						p.ParameterName;
					p.Value = command.Parameters.GetParameterValue(name);
				}
			}

			AssertInvariants();
			return retVal;
		}

		private int ExecuteStatement() {
			AssertInvariants();

			// in case binding changed, reset param values
			foreach (TurboDBParameter p in parameters) {
				if (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput) {
					// An integer parameter without null mapping whose name is IsNull_, ISNULL or isnull followed by its source column
					// gets 1 if its value is null and 0 otherwise
					if (!p.SourceColumnNullMapping) {
						// Names must match exactly, including case and without any prefix. For
						// example, "IsNull_Price" with SourceColumn "Price" and type Integer is
						// set to 1 when its Value is DBNull and to 0 otherwise, while
						// "@IsNull_Price" is left unchanged.
						if (p.ParameterName == ("IsNull_" + p.SourceColumn) || (p.ParameterName == ("ISNULL" + p.SourceColumn)) || (p.ParameterName == ("isnull" + p.SourceColumn))) {
							if (p.SourceColumn != null && p.TurboDBType == TurboDBType.Integer) {
								p.Value = (Convert.IsDBNull(p.Value)) ? 1 : 0;
							}
						}
					}
				}

				// Every parameter's value, including Output ones, is pushed by stripped name
				// before each execution.
				string name = (p.ParameterName.StartsWith(":") || p.ParameterName.StartsWith("@")) ? p.ParameterName.Substring(1, p.ParameterName.Length - 1) : p.ParameterName;
				command.Parameters.SetParameterValue(name, p.Value);
			}

			// Runs under the session's LockClient and returns the affected-record count that
			// doExecute reports.
			return command.Execute(connection.Session.LockClient);
		}

		private void Unprepare() {
			AssertInvariants();
			// Nothing happens when the command is not prepared, so repeated calls are harmless.
			if (prepared) {
				prepared = false;
				if (command != null){
					command.DecRefCount();
					command = null;
				}
			}
		}

		#endregion

		#region General

		public override bool DesignTimeVisible {
			get {return designTimeVisible;}
			set {designTimeVisible = value;}
		}
		#endregion
		#region Private Fields

		private TurboDBConnection connection = null;
		private TurboDBTransaction transaction = null;
		private CommandType commandType;
		private string commandText;
		private int commandTimeout;
		private UpdateRowSource updateRowSource;
		private TurboDBParameterCollection parameters;
		/// <summary>
		/// The engine Command built by Prepare; it is cleared together with prepared in Unprepare.
		/// </summary>
		private Command command;
		private bool prepared;
		#endregion
	}
}
