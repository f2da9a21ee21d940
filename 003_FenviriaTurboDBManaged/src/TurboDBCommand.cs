using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Fenviria.Utilities;



namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Represents an SQL statement and the parameters needed for data update and retrieval, 
	/// issued against an instance of <c>TurboDBConnection</c>.
	/// </summary>
	[ToolboxItem(true)]
	[Designer("Fenviria.TurboDBManaged.Design.TurboDBCommandDesigner, Fenviria.TurboDB.Managed20.Designer")]
	[Editor("Fenviria.TurboDBManaged.Design.TurboDBCommandEditor, Fenviria.TurboDB.Managed20.Designer", 
		"System.Drawing.Design.UITypeEditor, System.Drawing")]
	public class TurboDBCommand : DbCommand, ICloneable
	{
		// TurboDBCommand CommandType->CommandText relation:
		// commandType				commandText
		// Text				-		An SQL-statement in the following syntax:
		//							SQLStatement = Insert | Update | Delete | Select | Create Index
		// StoredProcedure	-		The name of a stored routine that is called with the
		//							command's parameters.
		// TableDirect		-		A table name; all rows of the table are selected.
		public TurboDBCommand()
		{
			commandType = CommandType.Text;
			commandText = String.Empty;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}


		public TurboDBCommand(TurboDBCommand source)
		{
			connection = source.connection;
			commandType = source.commandType;
			commandText = source.commandText;
			updateRowSource = source.UpdatedRowSource;
			commandTimeout = source.commandTimeout;
			parameters = new TurboDBParameterCollection(source.parameters);
		}


		public TurboDBCommand(TurboDBConnection connection)
		{
			this.connection = connection;
			commandType = CommandType.Text;
			commandText = String.Empty;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}


		public TurboDBCommand(string commandText, TurboDBConnection connection)
		{
			this.connection = connection;
			commandType = CommandType.Text;
			this.commandText = commandText;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}


		public TurboDBCommand(string commandText, TurboDBConnection connection, CommandType commandType)
		{
			this.connection = connection;
			this.commandType = commandType;
			this.commandText = commandText;
			updateRowSource = UpdateRowSource.Both;
			commandTimeout = 30;
			parameters = new TurboDBParameterCollection();
		}


		/// <override/>
		public new TurboDBDataReader ExecuteReader(CommandBehavior behavior)
		{
			return (TurboDBDataReader)DoExecute(ExecutionMode.Reader, behavior);
		}


		/// <override/>
		public new TurboDBDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default);
		}


		/// <summary>
		/// Attempts to cancel the execution of a command. (Not supported by the TurboDB .NET Data Provider.)
		/// </summary>
		public override void Cancel()
		{
		}


		/// <summary>
		/// TDB puts down the last executed command if the text has been changed
		/// and prepares the new one.
		/// </summary>
		public override void Prepare()
		{
			if (connection == null || connection.State != ConnectionState.Open)
				throw new TurboDBException("Connection not available or not open");

			if (prepared)
			{
				Unprepare();
			}

			SqlParser parser;
			Command cmd;
			Domain paramDomain;
			Table tab;
			ColumnDefinition colDef;
			string paramName;
			RoutineInfo routine;
			CallStatement callStmt;
			string argName;

			switch (commandType)
			{
				case CommandType.Text:
				case CommandType.TableDirect:
					parser = new SqlParser(connection.Session);

					if (commandType == CommandType.Text)
					{
						parser.InitParsing(commandText);
					}
					else
					{
						// TableDirect is turned into a full-table SELECT; the brackets let table
						// names with spaces or reserved words parse as one identifier.
						parser.InitParsing(String.Format("SELECT * FROM [{0}]", commandText));
					}

					cmd = new Command(connection.Session);

					// Command text may hold several statements; each is parsed and added until the
					// input is used up, so one command can yield several result sets.
					while (!parser.IsEoI)
					{
						cmd.AddStatement(parser.ParseStatement(null));
					}

					foreach (TurboDBParameter param in parameters)
					{
						// Add only Input or InputOutput parameters...
						if (param.Direction == ParameterDirection.Input ||
							param.Direction == ParameterDirection.InputOutput)
						{
							// Determine domain of the parameter

							paramDomain = null;

							// A parameter takes the exact column domain only when it is not Int32,
							// names a source column, and the command modifies a table. Int32
							// parameters are always declared from their own type, which keeps
							// generated IsNull flags as integers.
							if (param.DbType != DbType.Int32 && !string.IsNullOrEmpty(param.SourceColumn) &&
								cmd.GetModifyingStatement() != null)
							{
								tab = connection.Session.GetTable(cmd.GetModifyingStatement().TableName);
								colDef = null;
								if (tab != null)
									colDef = tab.ColumnDefinitions.FindColumn(param.SourceColumn);
								if (colDef != null)
									paramDomain = colDef.Domain;
							}

							// A leading ':' or '@' is stripped so ":Name" and "@Name" both bind to
							// "Name". The same stripping is repeated at binding and output
							// copy-back and must stay in step.
							paramName =
								(param.ParameterName.StartsWith(":") || param.ParameterName.StartsWith("@"))
								? param.ParameterName.Substring(1, param.ParameterName.Length - 1) : param.ParameterName;

							if (paramDomain != null)
							{
								cmd.Parameters.AddParameter(paramName, paramDomain);
							}
							else
							{
								cmd.Parameters.AddParameter(paramName,
									param.TurboDBType,
									param.Precision,
									param.Scale,
									true);
							}
						}
					}

					// Setup runs only after all parameters are declared, because statements are
					// resolved against the declared parameter list.
					cmd.Setup(null);
					command = cmd;
					// The command holds one reference; Unprepare releases it, and each reader adds
					// its own, so the compiled command outlives this object while a reader uses
					// it.
					command.IncRefCount();
					prepared = true;
					break;
				case CommandType.StoredProcedure:
					try
					{
						routine = connection.Session.MainCatalog.UserRoutines.FindRoutine(commandText, null);
						if (routine == null)
							throw new TurboDBException("Procedure '{0}' not found.", null, CommandText);

						// in contrast to the MSDN documentation that explains that you will need to call DeriveParameters prior to 
						// being able to execute a command that has parameters if you are using a Stored Procedure we will try to derive
						// the parameters for you.
						if (Parameters.Count < 1)
							DeriveParameters(this);

						callStmt = new CallStatement(connection.Session, routine);

						command = new Command(connection.Session);
						command.AddStatement(callStmt);

						foreach (TurboDBParameter param in parameters)
						{
							// A leading ':' or '@' is stripped, as in the Text path and at binding.
							argName = (param.ParameterName.StartsWith(":") || param.ParameterName.StartsWith("@"))
								? param.ParameterName.Substring(1, param.ParameterName.Length - 1) : param.ParameterName;
							command.Parameters.AddParameter(argName, param.TurboDBType, 0, 0, param.IsNullable);
							// Arguments are bound by position in parameter order through
							// references to the "_Param" pseudo-table.
							callStmt.AddArgument(Expression.CreateColumnReferenceExpression("_Param", argName, false));
						}

						command.Setup(null);
						command.IncRefCount();
						prepared = true;
					}
					catch (Exception)
					{
						// A failed lookup or setup leaves the command unprepared, so the next
						// execution retries from scratch.
						Unprepare();
						throw;
					}
					break;
				default:
					throw new InvalidOperationException(String.Format("The command type {0} is not supported.", commandType));
			}
		}


		public static void DeriveParameters(TurboDBCommand command)
		{
			if (command.CommandType == CommandType.StoredProcedure)
			{
				RoutineInfo routine = command.Connection.Session.MainCatalog.UserRoutines.FindRoutine(command.CommandText, null);
				if (routine == null) throw new TurboDBException("Procedure '{0}' not found.", null, command.CommandText);

				// Existing parameters are discarded and replaced, all as nullable, in the
				// routine's declared order.
				command.Parameters.Clear();
				foreach (ParameterInfo param in routine.parameterInfos)
				{
					command.Parameters.Add(new TurboDBParameter(param.Name, param.Domain.BaseType, true));
				}

			}
		}


		/// <summary>
		/// Gets or sets a value indicating how the <see cref="TurboDBCommand.CommandText"/> property is to be interpreted.
		/// </summary>
		[Category("Data")]
		[RefreshProperties(RefreshProperties.All)]
		[DefaultValue(CommandType.Text)]
		[Description("Indicates whether CommandText is just a table name (TableDirect) or a SQL statement (Text). StoredProcedure is not supported.")]
		public override CommandType CommandType
		{
			get { return commandType; }
			set
			{
				// Changing the type invalidates compiled text, so the next execution prepares
				// again.
				Unprepare();
				commandType = value;
			}
		}


		/// <override/>
		public override object ExecuteScalar()
		{
			return DoExecute(ExecutionMode.Scalar, CommandBehavior.Default);
		}


		/// <override/>
		public override int ExecuteNonQuery()
		{
			return (int)DoExecute(ExecutionMode.NonQuery, CommandBehavior.Default);
		}


		/// <summary>
		/// Gets or sets the wait time before an attempt to execute a command is terminated.
		/// The value is stored but has no effect, because the TurboDB embedded database works on
		/// local files and the concept of a network timeout does not exist. A file is available or not.
		/// </summary>
		/// <remarks>
		/// This property is set to 30 on instantiation because the base class is set to 30, not 
		/// because 30 is where we want to start.
		/// </remarks>
		[Category("Data")]
		[DefaultValue(30)]
		[Description("No effect with a file-based database")]
		public override int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}


		/// <summary>
		/// Gets or sets a value that indicates how results are applied to the rows of the 
		/// <c>DataTable</c> being updated by the <see cref="TurboDBDataAdapter" />.
		/// <seealso cref="UpdateRowSource" />
		/// </summary>
		[Category("Update")]
		[DefaultValue(UpdateRowSource.Both)]
		[Description("Indicates how query results will be applied to the existing data set.")]
		public override UpdateRowSource UpdatedRowSource
		{
			get { return updateRowSource; }
			set { updateRowSource = value; }
		}


		/// <override/>
		[Category("Data")]
		[RefreshProperties(RefreshProperties.All)]
		[DefaultValue("")]
		[Description("Table name (CommandType == TableDirect) or SQL statement (CommandType == Text)")]
		[Editor("Fenviria.TurboDBManaged.Design.TurboDBQueryEditor, Fenviria.TurboDB.Managed20.Designer",
			"System.Drawing.Design.UITypeEditor, System.Drawing")]
		public override string CommandText
		{
			get { return commandText; }
			set
			{
				// Any text change forces recompilation at the next execution.
				Unprepare();
				commandText = value;
			}
		}


		/// <summary>
		/// Checks the implementation invariants of the <c>TurboDBCommand</c> class.
		/// Currently no checks are performed.
		/// </summary>
		protected void AssertInvariants()
		{
		}


		/// <summary>
		/// Used to clone the TurboDBCommand.
		/// </summary>
		/// <returns>Returns a clone of the TurboDBCommand object.</returns>
		public object Clone()
		{
			return new TurboDBCommand(this);
		}
		

		#region DbCommand Implementation

		protected override DbParameter CreateDbParameter()
		{
			return new TurboDBParameter();
		}


		[Browsable(true)]
		[Category("Data")]
		[DefaultValue(null)]
		[Description("Connection to data source used for this command.")]
		protected override DbConnection DbConnection
		{
			get { return connection; }
			set { Connection = (TurboDBConnection)value; }
		}


		/// <summary>
		/// The connection to the data source.
		/// </summary>
		[Category("Data")]
		[DefaultValue(null)]
		[Description("Connection to data source used for this command.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public new TurboDBConnection Connection
		{
			get { return connection; }
			set
			{
				// The compiled command is bound to the old connection's session and must not be
				// reused with a new one.
				if (prepared)
					Unprepare();
				connection = value;
			}
		}


		[Category("Data")]
		[Description("Collection of parameters used in the command text.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		protected override DbParameterCollection DbParameterCollection
		{
			get { return parameters; }
		}


		/// <summary>
		/// Gets the collection of parameters used in the command's text.
		/// </summary>
		[Category("Data")]
		[DefaultValue(null)]
		[Description("Collection of parameters used in the command text.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public new TurboDBParameterCollection Parameters
		{
			get { return parameters; }
		}


		/// <summary>
		/// The transaction associated with the command.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected override DbTransaction DbTransaction
		{
			get { return transaction; }
			set
			{
				// Check if another transaction is in progress
				if (value != null && connection != null &&
					value != connection.CurrentTransaction)
					throw new InvalidOperationException(
						"TurboDB supports only one running transaction per connection.");
				transaction = (TurboDBTransaction)value;
			}
		}

		
		/// <override/>
		protected override void Dispose(bool disposing)
		{
			// Releases this command's reference to the compiled command; open readers keep theirs.
			// A finalizer leaves it to the session, whose commands it must not touch from its thread.
			if (disposing)
				Unprepare();
			base.Dispose(disposing);
		}


		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return ExecuteReader(behavior);
		}

		#endregion // DbCommand Implementation
		
		#region Private Methods
		
		private object DoExecute(ExecutionMode executionMode, CommandBehavior behavior)
		{
			AssertInvariants();
			object result;

			// Check if the connection is still open
			if (connection.State != ConnectionState.Open)
				throw new InvalidOperationException("Connection is not open");
			// Check if connection current transaction equals operation's current transaction
			if (transaction != connection.CurrentTransaction)
				throw new InvalidOperationException(
					"Command must be executed within the connection's current transaction.");
			// Check if command is prepared
			if (prepared && command.IsDisposed) Unprepare();
			if (!prepared) Prepare();

			int affectedRecords = -1;
			// SchemaOnly skips execution; affectedRecords stays -1 and the reader exposes only
			// column metadata.
			if ((behavior & CommandBehavior.SchemaOnly) != CommandBehavior.SchemaOnly)
			{
				try
				{
					affectedRecords = ExecuteStatement();
				}
				catch (TurboDBObjectUnavailableException)
				{
					Unprepare();
					Prepare();
					affectedRecords = ExecuteStatement();
				}
			}

			switch (executionMode)
			{
				case ExecutionMode.Reader:
					result = new TurboDBDataReader(command, affectedRecords,
						(behavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection ? connection : null);
					break;
				case ExecutionMode.Scalar:
					TurboDBDataReader reader = new TurboDBDataReader(command, affectedRecords,
						null);
					// Scalar returns column 0 of the first row, or DBNull for an empty first
					// result set. Its reader closes here and never closes the connection.
					if (reader.Read())
					{
						result = reader.GetValue(0);
					}
					else
					{
						result = DBNull.Value;
					}
					reader.Close();
					break;
				case ExecutionMode.NonQuery:
					result = affectedRecords;
					break;
				default:
					result = null;
					break;
			}

			// Copy output values back to the host variables (parameters)
			string paramName;
			// Output values are copied back after execution, so a reader receives them before its
			// rows are read.
			foreach (TurboDBParameter param in parameters)
			{
				if (param.Direction == ParameterDirection.Output ||
					param.Direction == ParameterDirection.InputOutput)
				{
					paramName = (param.ParameterName.StartsWith(":") || param.ParameterName.StartsWith("@"))
						? param.ParameterName.Substring(1, param.ParameterName.Length - 1) : param.ParameterName;
					param.Value = command.Parameters.GetParameterValue(paramName);
				}
			}

			AssertInvariants();
			return result;
		}


		private int ExecuteStatement()
		{
			Debug.Assert(prepared == true);

			AssertInvariants();

			// Bind parameters
			string paramName;
			foreach (TurboDBParameter param in parameters)
			{
				if (param.Direction == ParameterDirection.Input ||
					param.Direction == ParameterDirection.InputOutput)
				{
					// IsNull_ parameters of a generated update command are rewritten as 1 when
					// their value is DBNull and 0 otherwise, because the statement compares them
					// as integers.
					if (!param.SourceColumnNullMapping)
					{
						if (param.ParameterName == "IsNull_" + param.SourceColumn ||
							param.ParameterName == "ISNULL" + param.SourceColumn ||
							param.ParameterName == "isnull" + param.SourceColumn)
						{
							if (param.SourceColumn != null && param.TurboDBType == TurboDBType.Integer)
							{
								// We know it's a isnull_(field) column, check if value null
								param.Value = Convert.IsDBNull(param.Value) ? 1 : 0;
							}
						}
					}
				}

				// Every parameter is bound, including Output ones, so stale output values are sent
				// as input too.
				paramName = (param.ParameterName.StartsWith(":") || param.ParameterName.StartsWith("@"))
					? param.ParameterName.Substring(1, param.ParameterName.Length - 1) : param.ParameterName;
				command.Parameters.SetParameterValue(paramName, param.Value);
			}

			return command.Execute(connection.Session.LockClient);
		}


		/// <summary>
		/// Undoes the Prepare() call... Forces the command to be recompiled
		/// at the next statement execution.
		/// </summary>
		private void Unprepare()
		{
			AssertInvariants();
			if (prepared)
			{
				// The flag is cleared before the reference is dropped; repeated calls do nothing.
				prepared = false;
				if (command != null)
				{
					command.DecRefCount();
					command = null;
				}
			}
		}

		#endregion // Private Methods
		

		#region Private Fields

		enum ExecutionMode
		{
			Reader,
			Scalar,
			NonQuery
		}
		
		private TurboDBConnection connection;
		private TurboDBTransaction transaction;
		private CommandType commandType;
		private string commandText = "";
		private int commandTimeout;
		private UpdateRowSource updateRowSource;
		private TurboDBParameterCollection parameters; 				// Parameter host variables used for the command
		private Command command;			// Compiles the statement text for fast execution
		private bool prepared;
		private bool designTimeVisible = true;

		#endregion // Private Fields
		

		/// <override/>
		[DesignOnly(true)]
		[DefaultValue(true)]
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool DesignTimeVisible
		{
			get { return designTimeVisible; }
			set
			{
				designTimeVisible = value;
				TypeDescriptor.Refresh(this);
			}
		}

	} // class TurboDBCommand
}
