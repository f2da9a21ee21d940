using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Groups statements that run together in one session; the command registers itself with the
	/// session on creation and unregisters on dispose.
	/// </summary>
	internal class Command
		: IDisposable
	{
		public Command(LocalSession session)
		{
			this.session = session;
			this.session.RegisterCommand(this);
		}


		/// <summary>
		/// Whether or not the command contains a data definition language or locking statement.
		/// </summary>
		public bool ContainsDdl()
		{
			bool result = false;
			foreach (Statement st in statements)
				if (st is DdlStatement) {
					result = true;
					break;
				}
			return result;
		}


		public VariableSet Parameters {
			get { return parameters; }
		}
		/// <summary>
		/// The SQL text of the command.
		/// </summary>
		public string SqlText {
			get {
				System.Text.StringBuilder builder = new System.Text.StringBuilder("");
				foreach (Statement st in statements) {
					builder.Append(st.SqlText);
					builder.Append("\r\n");
				}
				return builder.ToString();
			}
		}


		public void AddStatement(Statement statement)
		{
			statements.Add(statement);
		}


		/// <summary>
		/// Returns the statement only when it is the sole statement; otherwise null.
		/// </summary>
		public ModifyingStatement GetModifyingStatement()
		{
			ModifyingStatement result = null;
			if ((statements.Count == 1) && (statements[0] is ModifyingStatement))
				result = (ModifyingStatement)statements[0];
            return result;
		}


		/// <summary> Setup used for the execution process</summary>
		public void Setup(VariableSet variables)
		{
			if (!ContainsDdl())
				foreach (Statement st in statements)
					st.Setup(parameters);
			prepared = true;
		}


		/// <summary>
		/// Sums only non-negative statement results, so statements returning -1 (the DDL statements
		/// here) add nothing; with only DDL the result is 0.
		/// </summary>
		public int Execute(ILockClient lockClient)
		{
			int result = 0;
			bool containsDdl = ContainsDdl();
			foreach (Statement statement in statements) {
				// DDL-Statements requires to create new fields in a table: a preparation is considered senseless from this point of view.
				if (containsDdl)
					statement.Setup(null);
				int statementResult = statement.Execute(lockClient);
				if (statementResult >= 0)
					result += statementResult;
			}
			return result;
		}


		public IEnumerable<ICursor> ResultSets
		{
			get
			{
				foreach (Statement statement in statements)
					foreach (ICursor resultSet in statement.ResultSets)
						yield return resultSet;
			}
		}


		public void Dispose()
		{
			// Disposed already, e.g. by its session when that closed.
			if (session == null)
				return;
			foreach (Statement statement in statements)
				statement.Dispose();
			if (session != null) {
				session.UnregisterCommand(this);
				session = null;
            }
			prepared = false;
		}


		/// <summary>
		/// True before Setup and after Dispose, since both leave prepared false.
		/// </summary>
		public bool IsDisposed {
			get { return !prepared; }
		}


		/// <summary>
		/// Allows at most two references; a third call throws. Disposal happens in DecRefCount when
		/// the count drops to zero or below.
		/// </summary>
		public int IncRefCount()
		{
			if (refCount >= 2)
				throw new TurboDBException("There is already an open data reader for this command.");
			return ++refCount;
		}


		public int DecRefCount()
		{
			if (--refCount <= 0)
				Dispose();
			return refCount;
		}


		public int RefCount {
			get { return refCount; }
		}


		#region Fields

		LocalSession session;
		bool prepared;
		int refCount;
		List<Statement> statements = new List<Statement>(50);

		VariableSet parameters = new VariableSet(null);

		#endregion

	}
}
