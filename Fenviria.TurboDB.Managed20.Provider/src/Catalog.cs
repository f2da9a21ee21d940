/*
 * Keeps the catalog of one tablespace: an in-memory list of open tables, a master session, default
 * encryption settings and the user routines. Tables are opened from their storage files on demand
 * or all at once, created with the catalog's default encryption, renamed, replaced and erased.
 * Each open table gets a locker in the database lock manager, and the close, erase, rename and
 * replace paths keep those lockers in step with the list. Foreign keys are linked to their parent
 * tables lazily and enforced in two steps: CheckForeignKeys rejects changes, and AdjustForeignKeys
 * runs generated UPDATE or DELETE statements against child tables. System tables that describe
 * user tables, columns, keys, indexes and constraints are built from the current list when first
 * requested, and UpdateTableSystemTables erases them so the next request rebuilds them. Open must
 * run first, because parsing and foreign key statements rely on the master session it creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// The private table list is the state shared by nearly every member: OpenBaseTable appends to
	/// it, and CloseBaseTable, EraseBaseTable and Close remove entries from it. The list object
	/// itself serves as the lock around those changes and around many of the walks over it, and C#
	/// locks are reentrant, so nested calls on the same thread do not block.
	/// </summary>
	class Catalog : ICatalogServices
	{
		// constructs
		public Catalog()
		{
			// Leaves the tablespace null, and AssertOpen checks for that only in debug builds,
			// while members such as Name, ExistsTable and GetTable dereference it directly.
			tablespace = null;
			refCount = 0;
		}

		public Catalog(Tablespace tablespace)
		{
			// Nothing is opened here; Open must still create the master session before tables are
			// opened or statements are parsed.
			this.tablespace = tablespace;
			refCount = 0;
		}
		public Tablespace Tablespace { get { return tablespace; } }
		/// <summary>
		/// Set only through SetTempTablespace; CreateTemporaryTable probes this tablespace for free
		/// names, so it must be set before temporary tables are created.
		/// </summary>
		public Tablespace TempTablespace { get { return tempTablespace; } }

		public ISessionServices SessionServices
		{
			// Null until Open has run.
			get { return masterSession; }
		}

		public SqlParser GetParser()
		{
			// Each call returns a new parser bound to the master session, so statements it parses
			// belong to that session.
			return new SqlParser(masterSession);
		}

		/// <summary>
		/// Runs referential actions on child tables after a parent row of table has changed.
		/// prevRecord is the old row and newRecord is the new one, or null for a delete. When
		/// prevRecord is null, as for an insert, nothing happens. Every open table is scanned for
		/// foreign keys whose parent is table, so the work grows with the number of open tables
		/// times their foreign keys.
		/// </summary>
		public void AdjustForeignKeys(Table table, byte[] prevRecord, byte[] newRecord)
		{
			if (prevRecord != null)
			{
				lock (tables)
					foreach (Table childTable in tables)
					{
						for (int i = 0; i < childTable.ForeignKeyCount; ++i)
						{
							ForeignKey fk = childTable.GetForeignKey(i);
							if (fk.ParentTable == table)
							{
								// Sets up the key's indexes and action statements if that has not
								// been done yet, so DeleteActionStatement and
								// UpdateActionStatement exist below.
								childTable.EnsureForeignKeyOpen(fk);
								// An update that keeps the referenced key leaves the child rows alone.
								if (newRecord != null && !ParentKeyChanged(table, fk, prevRecord, newRecord))
									continue;
								// A null newRecord means a delete and selects the delete rule;
								// otherwise the update rule applies. Reject matches no case of the
								// switch, so no statement runs for it, and CheckForeignKeys
								// enforces that rule instead.
								ForeignKey.Action action = newRecord == null ? fk.DeleteAction : fk.UpdateAction;
								BlockStatement stmt;
								switch (action)
								{
									// SET NULL and SET DEFAULT both bind DBNull to every new_
									// parameter. For these rules the delete statement is also
									// built by CreateForeignKeyUpdateStatement, so the child rows
									// are kept and their key columns receive the new_ values.
									case ForeignKey.Action.SetNull:
									case ForeignKey.Action.SetDefault:
										stmt = newRecord == null ? fk.DeleteActionStatement : fk.UpdateActionStatement;
										// Parameter names are old_ or new_ plus the parent column
										// name, matching the names declared when the statement was
										// built. Example: a parent key column Id whose old value
										// is 7 binds old_Id = 7 and new_Id = DBNull, so child rows
										// whose key is 7 get a null key.
										for (int col = 0; col < fk.ParentIndex.Definition.Length; ++col)
										{
											ColumnDefinition cd = table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[col].ColumnIndex];
											stmt.Parameters.SetParameterValue("old_" + cd.Name, Table.GetRecordValue(prevRecord, cd));
											stmt.Parameters.SetParameterValue("new_" + cd.Name, Convert.DBNull);
										}
										stmt.DoExecute();
										break;
									// On delete, the cascade statement is the DELETE from
									// CreateForeignKeyDeleteStatement, which declares only old_
									// parameters. For that reason new_ values are bound only for
									// an update, where the UPDATE copies the parent's new key into
									// the matching child rows.
									case ForeignKey.Action.Cascade:
										stmt = newRecord == null ? fk.DeleteActionStatement : fk.UpdateActionStatement;
										for (int col = 0; col < fk.ParentIndex.Definition.Length; ++col)
										{
											ColumnDefinition cd = table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[col].ColumnIndex];
											stmt.Parameters.SetParameterValue("old_" + cd.Name, Table.GetRecordValue(prevRecord, cd));
											if (newRecord != null)
												stmt.Parameters.SetParameterValue("new_" + cd.Name, Table.GetRecordValue(newRecord, cd));
										}
										stmt.DoExecute();
										break;
								}
							}
						}
					}
			}
		}

		/// <summary>
		/// Throws TurboDBConstraintViolationException when a change to table would break a foreign
		/// key. The first part runs for inserts and updates and demands a parent row for each
		/// foreign key of the new row. The second part runs for updates and deletes and looks for
		/// child rows that still point at the old key under a Reject rule.
		/// </summary>
		public void CheckForeignKeys(Table table, byte[] prevRecord, byte[] newRecord)
		{
			// check references of the record to its parent tables
			if (newRecord != null)
			{
				for (int i = 0; i < table.ForeignKeyCount; ++i)
				{
					ForeignKey fk = table.GetForeignKey(i);
					// A foreign key that cannot be set up is reported by EnsureForeignKeyOpen as a
					// constraint violation, with the setup error as the inner exception.
					EnsureForeignKeyOpen(table, fk);
					// The lookup reads the parent through its parent index, using the key values
					// taken from the new row through the child's foreign key index, so both
					// indexes from SetupForeignKey must be in place.
					if (!fk.ParentTable.FindCorrespondingRecord(fk.ParentIndex, table, fk.Index, newRecord))
						throw new TurboDBConstraintViolationException(fk.Name, fk.SqlText, null);
				}
			}

			// check references of child tables to the previous record
			if (prevRecord != null)
			{
				// Only tables currently in the list are scanned, so a child table that has not
				// been opened is not checked here.
				lock (tables)
					foreach (Table childTable in tables)
					{
						for (int i = 0; i < childTable.ForeignKeyCount; ++i)
						{
							ForeignKey fk = childTable.GetForeignKey(i);
							if (fk.ParentTable == table)
							{
								EnsureForeignKeyOpen(childTable, fk);
								// Only Reject rules are checked here, and an update only when it
								// changes the referenced key. Rows covered by the other rules are
								// handled by AdjustForeignKeys instead of blocking the change.
								if ((newRecord == null && fk.DeleteAction == ForeignKey.Action.Reject) ||
									(newRecord != null && fk.UpdateAction == ForeignKey.Action.Reject && ParentKeyChanged(table, fk, prevRecord, newRecord)))
								{
									// The roles are swapped compared with the parent check above:
									// the child table is searched through its foreign key index
									// for the key held in the old parent row.
									if (childTable.FindCorrespondingRecord(fk.Index, table, fk.ParentIndex, prevRecord))
										throw new TurboDBConstraintViolationException(fk.Name, fk.SqlText, null);
								}
							}
						}
					}
			}
		}

		/// <summary>
		/// Compares the two records' keys of the parent index the way the index itself does.
		/// </summary>
		private static bool ParentKeyChanged(Table table, ForeignKey fk, byte[] prevRecord, byte[] newRecord)
		{
			// Both buffers are sized to the parent index's value size, and the index values are
			// built from the start of each record, offset 0.
			byte[] prevKey = new byte[fk.ParentIndex.ValueSize];
			byte[] newKey = new byte[fk.ParentIndex.ValueSize];
			table.CalcIndexValue(prevRecord, 0, fk.ParentIndex.Definition, prevKey);
			table.CalcIndexValue(newRecord, 0, fk.ParentIndex.Definition, newKey);
			// Keys that the index comparison treats as equal count as unchanged. An update that
			// touches only other columns, or changes the key to a value the index sees as equal,
			// therefore skips the referential checks and actions.
			return table.CompareIndexKeys(prevKey, 0, newKey, 0, fk.ParentIndex.Definition) != 0;
		}

		// interface
		internal string Name { get { return tablespace.FileName; } }
		internal string TempDirectory { get { return tempDirectory; } set { tempDirectory = value; } }
		/// <summary>
		/// Default means not yet settled; OpenAllTables, Create and CreateBaseTable set it, and the
		/// private CreateBaseTable turns a Default request into None while this value is still
		/// Default.
		/// </summary>
		internal EncryptionAlgorithm EncryptionAlgorithm { get { return encryptionAlgorithm; } }
		/// <summary>
		/// The last password set by Open, Create or CreateBaseTable; OpenBaseTable passes it to
		/// every table it opens.
		/// </summary>
		internal string Password { get { return password; } }
		internal RoutineList UserRoutines 
		{
			// Close clears this list.
			get { return userRoutines; }
		}
		public LocalSession MasterSession 
		{
			get { return masterSession; }
		}

		/// <summary>
		/// Used when a new database is created. Only a real algorithm, neither None nor Default, is
		/// stored together with its password, and sys_UserTables is then created at once. Because
		/// CreateCatalogTable asks for Default encryption, that table receives this algorithm, and
		/// OpenAllTables can later read the algorithm back from the first encrypted table it opens.
		/// With None or Default nothing happens here.
		/// </summary>
		public void Create(EncryptionAlgorithm encryptionAlgorithm, string password)
		{
			if (encryptionAlgorithm != EncryptionAlgorithm.None && encryptionAlgorithm != EncryptionAlgorithm.Default)
			{
				this.encryptionAlgorithm = encryptionAlgorithm;
				this.password = password;
				CreateCatalogTable("sys_UserTables");
			}
		}

		public void Open(string password, int timeout)
		{
			this.password = password;
			masterSession = new LocalSession();
			// The master session opens the same tablespace file with the given password and
			// timeout. It runs the foreign key action statements and backs the parsers from
			// GetParser.
			masterSession.Open(tablespace.FileName, password, 100, timeout);
		}

		/// <summary>
		/// Opens every table file in the tablespace's root directory, then installs the stored
		/// routines. The catalog algorithm is reset to Default and then taken from the first opened
		/// table that has encryption. Tables without encryption leave it at Default, so a database
		/// with no encrypted table ends at Default rather than None.
		/// </summary>
		public void OpenAllTables()
		{
			// traverse the directory
			StorageDir dir = this.Tablespace.GetStorageDir("");
			// Matches both .dat and .rel files. Starting at -1 and passing the last found index
			// back to FindRegEx steps through the matching entries one at a time, until the result
			// drops below zero.
			string pattern = StringExtensions.GetRegExForFilePattern("*.dat") + '|' + StringExtensions.GetRegExForFilePattern("*.rel");

			encryptionAlgorithm = EncryptionAlgorithm.Default;

			int dirIdx = dir.FindRegEx(pattern, -1);
			DirectoryEntry de;
			while (dirIdx >= 0)
			{
				dir.GetEntry(dirIdx, out de);
				try
				{
					// Tables already loaded, for example by an earlier GetTable call, are not
					// opened a second time.
					if (FindLoadedTable(de.name) == null)
						OpenBaseTable(de.name);

					if (encryptionAlgorithm == EncryptionAlgorithm.Default)
					{
						Encryption encryption = (GetTable(de.name, false) as BaseTable).Encryption;
						if (encryption != null)
							encryptionAlgorithm = encryption.Algorithm;
					}
				}
				catch (Exception exc)
				{
					// An encryption error stops the whole call, while any other failure is logged
					// and the loop moves on to the next file, so one unreadable table does not
					// block the rest.
					if (exc is TurboDBEncryptionException)
						throw;
					Log.LogError("Could not open table '{0}': {1}", de.name, exc.Message);
				}
				dirIdx = dir.FindRegEx(pattern, dirIdx);
			}

			// install user-defined routines
			if (ExistsTable("sys_UserRoutines"))
			{
				// Each row keeps its routine declaration in the fourth column, Declaration. The
				// text is prefixed with CREATE so the SQL parser reads it as a CREATE statement,
				// whose Register call installs the routine.
				Table t = GetTable("sys_UserRoutines", false);
				Accessor ac = new Accessor(t, null, null);
				SqlParser parser = new SqlParser(MasterSession);
				bool moreData = ac.MoveFirst();
				while (moreData)
				{
					parser.InitParsing("CREATE " + ac.Fields[3].GetString(false));
					try
					{
						Statement s = parser.ParseStatement(null);
						try
						{
							s.Setup(null);
							// this implements the registration of user defined routines
							(s as CreateRoutineStatement).Register();
							s.Dispose();
						}
						finally
						{
							if (s != null)
							{
								((IDisposable)s).Dispose();
							}
						}
					}
					catch (Exception exc)
					{
						// A routine that fails to parse, set up or register is logged and skipped,
						// and the loop continues with the next row.
						Log.LogError("User-defined function '{0}'could not be installed: {1}", ac.Fields[3].GetString(false), exc.Message);
					}

					// next
					moreData = ac.MoveNext();
				}
			}
		}

		/// <summary>
		/// Closes every open base table, removing each one's locker through CloseBaseTable. Entries
		/// that are not base tables are only dropped from the list by the final Clear.
		/// </summary>
		public void Close()
		{
			lock (tables)					// for exclusive access when iterating (e.g. in method CheckDatabase())
			{
				// close all tables in reverse order as views may depend on other views
				UserRoutines.Clear();
				// Walking from the end lets CloseBaseTable remove entries without shifting the
				// positions still to be visited.
				for (int pos = tables.Count - 1; pos >= 0; pos--)
				{
					if (tables[pos] is BaseTable)
						CloseBaseTable(tables[pos] as BaseTable);
				}
				tables.Clear();
			}
		}

		/// <summary>
		/// Calls Check on every open table under the list lock, so code that takes the same lock
		/// cannot open or close tables meanwhile.
		/// </summary>
		internal void CheckDatabase()
		{
			lock (tables)					// for exclusive access when iterating		
				foreach (Table t in tables)
					t.Check();
		}

		/// <summary>
		/// Copies the tables of source, structure and rows, into this catalog in repeated passes.
		/// Within a pass, a table is copied only when every parent table of its foreign keys
		/// already exists here. The loop repeats while a pass still finds missing tables, and it
		/// throws when a pass finds some but can copy none.
		/// </summary>
		internal void CopyTables(Catalog source, RepairOptions options)
		{
			bool userTablesCopied = false;
			bool tablesCopied;
			do
			{
				tablesCopied = false;
				bool anyCopied = false;
				foreach (BaseTable table in source.tables)
				{
					if (!table.IsOpen)
						source.OpenBaseTable(table.Name);
					// User tables are copied, and sys_UserTables at most once; other system tables
					// are left out, because GetTable here builds its own when one is requested.
					if (!Database.IsSystemTableName(table.Name) || 
						(table.Name.IsTdbIdentifierEqual("sys_UserTables") && !userTablesCopied))
					{
						// A table already present here is skipped. A missing one marks the pass as
						// needing another run, even when its parents are not there yet.
						if (!this.GetTableNames().Contains(table.Name))
						{
							tablesCopied = true;
							bool parentExist = true;
							// The parent check compares against GetTableNames, so a table is
							// created only after all the tables its foreign keys point to exist in
							// this catalog.
							foreach (ForeignKey fKey in table.ForeignKeys)
                            {
								if (!this.GetTableNames().Contains(fKey.ParentTableName))
								{
									parentExist = false;
									break;
								}
                            }
							if (parentExist)
							{
								bool createIt = true;
								if (table.Name.IsTdbIdentifierEqual("sys_UserTables"))
								{
									userTablesCopied = true;
									Table t = GetTable(table.Name, true);
									if (t != null)
									{
										// The table sys_UserTables exists already. When we create another
										// table managing user tables we get confused.
										// So we skip creation of sys_UserTables and reuse the existing one. 
										createIt = false;
									}
								}
								if (createIt)
								{
									// The new table copies the source structure and is created
									// with the catalog's password. CreateBaseTable opens a fresh
									// object under the same name, so the temporary BaseTable used
									// as the template is disposed afterwards.
									BaseTable baTable = new BaseTable(table.Name, this, false);
									try
									{
										baTable.CopyStructure(table);
										CreateBaseTable(baTable, password);
									}
									finally
									{
										if (baTable != null)
											baTable.Dispose();
									}
								}
								// The target is fetched by name, so when creation was skipped the
								// rows go into the existing sys_UserTables.
								Table targetTable = GetTable(table.Name, true);
								Accessor accTarget = new Accessor(targetTable, null, "CopyTarget");
								try
								{
									Accessor accSource = new Accessor(table, null, "CopySource");
									try
									{
										// Columns are paired by position, 0 to 0, 1 to 1 and so
										// on, which relies on CopyStructure keeping the column
										// order; the target is committed once, after all rows.
										List<int> columnMapping = new List<int>();
										for (int i = 0; i < table.ColumnCount; ++i)
											columnMapping.Add(i);
										accTarget.CopyRowsFrom(accSource, columnMapping, true);
										targetTable.CommitChanges();
									}
									finally
									{
										if (accSource != null)
											((IDisposable)accSource).Dispose();
									}
								}
								finally
								{
									if (accTarget != null)
										((IDisposable)accTarget).Dispose();
								}
								anyCopied = true;
							}
						}
					}
				}
				// Stops a pass that found missing tables but copied none of them, as when two
				// tables refer to each other and neither parent ever appears. Example: with child
				// B listed before its parent A, pass one skips B and copies A, pass two copies B,
				// and pass three finds nothing missing and ends the loop.
				if (tablesCopied && !anyCopied)
					throw new TurboDBException("Could not copy all tables.");
			}
			while (tablesCopied); // if a table could not be copied in this run we try it again
		}

		/// <summary>
		/// Creates a list of all non-system table names
		/// </summary>
		internal List<string> GetTableNames()
		{
			// Returns a new list on each call, so callers may keep or change it. System table
			// names are excluded, which is why CopyTables never finds an existing sys_UserTables
			// through this method.
			List<string> tableNames = new List<string>();
			lock (tables)					// for exclusive access when iterating				
				foreach (Table t in tables)
				{
					if (!Database.IsSystemTableName(t.Name))
						tableNames.Add(t.Name);
				}
			return tableNames;
		}

		// base table management
		public void CreateBaseTable(string tableName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password,
			ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys)
		{
			// Creates a permanent table through the master session; temporary tables go through
			// CreateTemporaryTable instead.
			CreateBaseTable(masterSession, tableName, tableLevel, encryptionAlgorithm, password,
				columnDefinitions, keys, constraints, foreignKeys, false);
		}

		/// <summary>
		/// Creates the table in storage and then opens it again by name through OpenBaseTable, so
		/// the object passed in only serves as a template and is not the one added to the list. Its
		/// encryption and the password become the catalog defaults, so later tables asked for with
		/// Default encryption inherit them.
		/// </summary>
		public void CreateBaseTable(BaseTable table, string password)
		{
			// A level below 1 counts as not given and becomes 5, the only level accepted. Example:
			// 0 becomes 5, while 4 or 6 throws TurboDBException.
			if (table.TableLevel < 1)
				table.TableLevel = 5;
			if (table.TableLevel != 5)
				throw new TurboDBException("Can create only tables from level 5 on.", null);

			// use an empty password if the catalog is not encrypted and none is given
			if (encryptionAlgorithm == EncryptionAlgorithm.None && password == null)
				password = "";

			// check definitions
			table.CheckColumnDefinitions();

			// create system keys and indexes
			table.InitSystemIndexes();
			// The definitions are checked and set up in memory, including the system indexes,
			// before Create writes the table to storage.
			table.Setup(false);

			// create the table without keys
			table.Create();

			// remember encryption algorithm for default
			if (table.Encryption == null)
				encryptionAlgorithm = EncryptionAlgorithm.None;
			else
				encryptionAlgorithm = table.Encryption.Algorithm;

			// remember password for new tables
			this.password = password;

			// now open it, which will set tableLevel and encryption
			OpenBaseTable(masterSession, table.Name, table.Temporary);
		}


		/// <summary>
		/// Creates a table with a unique name in the temp tablespace and returns the opened table,
		/// or null if the lookup by name fails.
		/// </summary>
		public BaseTable CreateTemporaryTable(LocalSession session, string baseName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password,
			ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys)
		{
			BaseTable table;
			Random rand = new Random();
			lock (tables)					// for exclusive access when iterating
			{
				// Example: base name orders gives sys_tmp_orders.dat. If that file exists, names
				// such as sys_tmp_orders_417.dat are tried, each with a random number from 0 to
				// 9998, until ExistsStorage reports a free name.
				string name = "sys_tmp_" + baseName;
				name = Path.ChangeExtension(name, ".dat");
				while (this.tempTablespace.ExistsStorage(name))
					name = Path.ChangeExtension("sys_tmp_" + baseName + "_" + rand.Next(9999).ToString(), ".dat");
				// The lock covers probing, creation and lookup, so no other caller that takes the
				// same lock can claim the free name in between. The nested lock in OpenBaseTable
				// is allowed because the lock is reentrant.
				CreateBaseTable(session, name, tableLevel, encryptionAlgorithm, password, columnDefinitions, keys, constraints, foreignKeys, true);
				table = GetTable(name, true) as BaseTable;
			}
			return table;
		}

		/// <summary>
		/// Swaps table for newTable under the same name while keeping the rows. The old table is
		/// renamed to ~name, newTable is created under the original name, rows are copied following
		/// mapping, and the renamed old table is erased. Between the rename and the create, no
		/// table in the catalog carries the original name.
		/// </summary>
		public void ReplaceBaseTable(LocalSession session, BaseTable table, BaseTable newTable, List<int> mapping)
		{
			string targetName = table.Name;				// save table name
			// Example: a table named Orders is parked as ~Orders while its replacement is built.
			string sourceName = "~" + targetName;

			// drop an outstanding temporary table
			BaseTable outstanding = session.GetTable(sourceName) as BaseTable;		// get rid of a potential "garbage" table from previous command execution (may happen in some debug cases)
			if (outstanding != null)
			{
				session.MainCatalog.EraseBaseTable(outstanding);
				Database.TheDatabase.LockManager.RemoveLocker(outstanding.Locker);			// remove the locker explicitly, because it will not be removed through DBOClose (table is master only and was not removed by session)
			}
			// rename old table
			foreach (Table relTable in tables)
				relTable.UnlinkFrom(table);				// unlink all depending (but not indirectly dependent) tables
			// Dependent tables are unlinked just before this, so none of them keeps pointing at
			// the object being renamed. When OpenBaseTable opens the new table, it calls LinkTo on
			// every listed table.
			RenameBaseTable(table, sourceName, true);	// ************ catalog is corrupted ************

			// create the new table
			string password = (newTable.Encryption == null) ? null : newTable.Encryption.Password;
			// The password comes from newTable's own encryption, or is null without one; in that
			// case CreateBaseTable uses an empty password if the catalog is unencrypted.
			CreateBaseTable(newTable, password);					// *************** catalog is complete

			// now remove and recreate the requirements
			BaseTable prevTable = session.GetTable(targetName) as BaseTable;
			// Despite its name, prevTable is the table now open under the original name, that is,
			// the freshly created one; the session write-locks it while rows are copied in.
			session.LockClient.TryAcquireWriteLock(prevTable.Locker);
			try
			{
				Accessor accNew = new Accessor(prevTable, null, "AlterTableNew");
				Accessor accOld = new Accessor(table, null, "AlterTableOld");
				try
				{
					// Rows are read from the renamed old table and written into the new table
					// following mapping, then committed before the old table is erased.
					accNew.CopyRowsFrom(accOld, mapping, false);
					accNew.Table.CommitChanges();				// commit the changes of the new table
				}
				finally
				{
					// Both accessors are disposed even when copying fails, so the catch block
					// below can erase or rename the tables without them.
					accOld.Dispose();
					accOld = null;
					accNew.Dispose();
					accNew = null;
				}

				// erase old table
				ILocker oldLocker = table.Locker;			// save locker, while not removing it but renaming
				EraseBaseTable(table);
				session.LockClient.ReleaseLock(oldLocker, LockType.Writing);
				Database.TheDatabase.LockManager.RemoveLocker(oldLocker);
			}
			catch (Exception exc)
			{
				// remove the new table
				ILocker newLocker = prevTable.Locker;
				// On any failure the new table is erased, the old one gets its original name back,
				// and the new table's locker is released and removed. The error is rethrown as
				// TurboDBException naming the table, and only the cause's message is kept.
				EraseBaseTable(prevTable);
				RenameBaseTable(table, targetName, true);
				session.LockClient.ReleaseLock(newLocker, LockType.Writing);
				Database.TheDatabase.LockManager.RemoveLocker(newLocker);
				throw new TurboDBException("Cannot alter table '{0}': " + exc.Message, null, targetName);
			}
			// Drops the cached catalog system tables so the next request rebuilds them from the
			// changed structure; this step is skipped when the table's name starts with sys_.
			if (!table.Name.StartsWith("sys_"))
				session.MainCatalog.UpdateTableSystemTables();
		}

		/// <summary>
		/// Removes the locker, closes the table and drops it from the list. Unlike EraseBaseTable,
		/// this leaves the storage in place, and Dispose is not called here.
		/// </summary>
		internal void CloseBaseTable(BaseTable table)
		{
			lock (tables)
			{
				Database.TheDatabase.LockManager.RemoveLocker(table.Locker);
				table.Close();
				tables.Remove(table);
			}
		}

		/// <summary>
		/// Renames a table to another name. This is tricky, because we have to close and remove the old table before creation
		/// of a new table with the same name.
		/// The effect is that after <c>RenameTable()</c> there is no old table. Every access to the old or the new table will be lost as well as
		/// the locker on the old name. The locker on the new name is sill valid.
		/// </summary>
		internal void RenameBaseTable(BaseTable table, string newName, bool overwrite)
		{
			// Table removes itself from the Database.Lockmanager
			table.Rename(newName, overwrite);
			// tell the database to rename the locker
			Database.TheDatabase.LockManager.RenameLocker(table.Locker, table.Name);
		}


		/// <summary>
		/// Deletes the table's storage, drops it from the list and disposes it, but leaves its
		/// locker in the lock manager; the overload with the extra bool removes the locker too. It
		/// throws when the table is not in this catalog, or when any open table reports that it
		/// requires it.
		/// </summary>
		internal void EraseBaseTable(BaseTable table)
		{
			lock (tables)
			{
				Log.LogTrace("Erasing table {0}", table.Name);
				if (tables.IndexOf(table) < 0)
					throw new TurboDBException("Table '{0}' not found in catalog '{1}'.", null, table.Name, this.Name);

				// check if another table references the table to erase
				foreach (Table t in tables)
					if (t.RequiresTable(table))
						throw new TurboDBException("Table '{0}' is required by table '{1}' and cannot be dropped", null, table.Name, t.Name);

				// Erase runs only after both checks have passed, so a refused drop leaves the
				// storage and the list untouched.
				table.Erase();
				tables.Remove(table);
				table.Dispose();
			}
		}

		/// <summary>
		/// Erases the table and removes its locker from the lock manager.
		/// </summary>
		internal void EraseBaseTable(BaseTable table, bool dummy)
		{
			// The locker is read first, because EraseBaseTable disposes the table.
			ILocker locker = table.Locker;
			EraseBaseTable(table);
			Database.TheDatabase.LockManager.RemoveLocker(locker);
		}


		/// <summary>
		/// Checks the loaded list first, which covers .dat and .rel tables, and then the tablespace
		/// storage.
		/// </summary>
		internal bool ExistsTable(string name)
		{
			bool exists = FindLoadedTable(name) != null;
			if (!exists)
			{
				// Only the file name part goes to the storage check, and a missing extension
				// becomes .dat. Example: Orders checks Orders.dat, and data/Orders.dat also checks
				// Orders.dat. An unloaded .rel table is found only if the name includes its
				// extension.
				string fileName = System.IO.Path.GetFileName(name);
				if (string.IsNullOrEmpty(System.IO.Path.GetExtension(name)))
					fileName = System.IO.Path.ChangeExtension(fileName, ".dat");
				exists = tablespace.ExistsStorage(fileName);
			}
			return exists;
		}

		/// <summary>
		/// Commits every open table in list order while holding the list lock.
		/// </summary>
		public void CommitChanges()
		{
			lock (tables)					// for exclusive access when iterating
				foreach (Table t in tables)
					t.CommitChanges();
		}


		/// <summary>
		/// Only base tables carry a modification log; other entries are skipped.
		/// </summary>
		public void SetModificationLog(Transaction transaction)
		{
			lock (tables)					// for exclusive access when iterating
				foreach (Table t in tables)
				{
					if (t is BaseTable)
						(t as BaseTable).SetModificationLog(transaction);
				}
		}

		/// <summary>
		/// The lock is taken when enumeration starts and held across each yield until the loop ends
		/// or the enumerator is disposed. Meanwhile, other threads that need the list lock wait, so
		/// callers should finish or dispose the enumeration promptly.
		/// </summary>
		public IEnumerable<Table> Tables
		{
			get
			{
				lock (tables)
					foreach (Table t in tables)
					{
						yield return t;
					}
			}
		}

		/// <summary>
		/// Looks in the loaded list first, then opens the table from its storage file, with .dat as
		/// the default extension. A missing system table is created and filled from the current
		/// tables, then fetched again through the recursive call. This is how tables erased by
		/// UpdateTableSystemTables come back with current content. The method returns null when
		/// nothing matches.
		/// </summary>
		public Table GetTable(string name, bool forWriting)
		{
			Table t = FindLoadedTable(name);
			if (t == null)
			{
				string fileName = System.IO.Path.GetFileName(name);
				if (string.IsNullOrEmpty(System.IO.Path.GetExtension(fileName)))
					fileName = System.IO.Path.ChangeExtension(fileName, ".dat");
				if (tablespace.ExistsStorage(fileName))
				{
					t = OpenBaseTable(name);
				}
				else if (Database.IsSystemTableName(name))
				{
					CreateCatalogTable(name);
					t = GetTable(name, forWriting);
				}
			}
			return t;
		}

		public void LinkTable(Table table, ForeignKey foreignKey, bool force)
		{
			// With force the parent is fetched through GetTable, which may open it from storage;
			// without force only tables already loaded are considered.
			Table fktable = force ? GetTable(foreignKey.ParentTableName, false) : FindLoadedTable(foreignKey.ParentTableName);
			if (fktable == null)
			{
				if (force)
				{
					// The error is stored on the foreign key as well as thrown, so it can be
					// looked up later through SetupException.
					foreignKey.SetupException = new TurboDBException("Foreign key '{0}' is invalid. Referenced table '{1}' is not available.", null, foreignKey.Name, foreignKey.ParentTableName);
					throw foreignKey.SetupException;
				}
				// ignore otherwise as we will be called later
			}
			else
				foreignKey.SetParentTable(fktable);
		}

		/// <summary>
		/// Follows the same rule as the foreign key overload, for link and relation columns, except
		/// that no setup exception is stored on the definition.
		/// </summary>
		public void LinkTable(Table table, LinkColumnDefinition linkColDef, bool force)
		{
			Table linkedTable = force ? GetTable(linkColDef.LinkedTableName, false) : FindLoadedTable(linkColDef.LinkedTableName);
			if (linkedTable == null)
			{
				if (force)
					throw new TurboDBException("Link or relation column '{0}' is invalid. Referenced table '{1}' is not available.", null, linkColDef.Name, linkColDef.LinkedTableName);
				// ignore otherwise as we will be called later
			}
			else
				linkColDef.SetLinkedTable(linkedTable);
		}

		/// <summary>
		/// Prepares a foreign key in steps: link the parent table, find the child index for the key
		/// columns, require that the referenced columns are exactly the parent's primary key, find
		/// the parent index, and build the action statements for rules other than Reject. Most
		/// failures are also stored in SetupException before being thrown.
		/// </summary>
		public void SetupForeignKey(Table table, ForeignKey fk)
		{
			try
			{
				if (fk.ParentTable == null)
					LinkTable(table, fk, true);		// will throw an exception if linking is not possible

				IndexVector iv = table.ParseHierarchicalIndexSpec(fk.IndexSpecification);
				// An existing child index for the key's columns is only looked up here, never
				// created, so a missing index makes the foreign key fail setup.
				Index index = table.FindIndexForDefinition(iv, false, false, false);
				if (index == null)
					throw fk.SetupException = new TurboDBException("Foreign key '{0}' is invalid. The required index for '{1}' does not exist.", null, fk.Name, fk.IndexSpecification);

				fk.SetIndex(index);

				// The referenced columns are compared with the parent's primary key as parsed
				// index vectors, so a foreign key pointing at a unique key that is not the primary
				// key is refused.
				if (fk.ParentTable.PrimaryKey == null)
					throw fk.SetupException = new TurboDBException(string.Format("The referenced table '{0}' for foreign key '{1}' does not have a primary key", fk.ParentTable.Name, fk.Name));
				else
				{
					// get the primary key of the referenced table as a list of column names
					iv = fk.ParentTable.ParseHierarchicalIndexSpec(fk.ParentTable.GetKeyColumnNames(fk.ParentTable.PrimaryKey));
					// get the referenced columns as a list of column names
					IndexVector parentReference = fk.ParentTable.ParseHierarchicalIndexSpec(fk.ParentIndexSpecification);
					// check if the referencing key is the primary key of the parent table
					if (!parentReference.IsSameAs(iv))
						throw fk.SetupException = new TurboDBException(string.Format("The foreign key '{0}' ({1}) does not refer to a primary key in the referenced table", fk.Name, fk.SqlText));
				}

				// The parent index found here is the one CheckForeignKeys, ParentKeyChanged and
				// the action statement builders use to read the referenced key columns.
				index = (fk.ParentTable as BaseTable).FindIndexForDefinition(fk.ParentTable.ParseHierarchicalIndexSpec(fk.ParentIndexSpecification), false, false, true);
				if (index == null)
					throw fk.SetupException = new TurboDBException(string.Format("Invalid foreign key '{0}' ({1}): Index in referenced table not available", fk.Name, fk.SqlText));
				fk.SetParentIndex(index);

				// Statements are prepared only for rules other than Reject; for Reject the
				// statement stays unset, and AdjustForeignKeys runs none for that rule.
				if (fk.UpdateAction != ForeignKey.Action.Reject)
				{
					fk.SetUpdateActionStatement(CreateForeignKeyUpdateStatement(table, fk.ParentTable, fk));
					fk.UpdateActionStatement.Setup(null);
				}

				if (fk.DeleteAction != ForeignKey.Action.Reject)
				{
					// SET NULL and SET DEFAULT keep the child rows and set their key like an update.
					fk.SetDeleteActionStatement(fk.DeleteAction == ForeignKey.Action.Cascade ? CreateForeignKeyDeleteStatement(table, fk.ParentTable, fk) : CreateForeignKeyUpdateStatement(table, fk.ParentTable, fk));
					fk.DeleteActionStatement.Setup(null);
				}
			}
			catch (Exception)
			{
				// make invalid
				fk.SetIndex(null);
				fk.SetParentIndex(null);
				fk.SetUpdateActionStatement(null);
				fk.SetDeleteActionStatement(null);
				throw;
			}
		}

		public void SetupLink(Table table, LinkColumnDefinition linkColumnDefinition)
		{
			// Unlike LinkTable, this always opens the linked table when needed and throws when it
			// does not exist.
			Table t = GetTable(linkColumnDefinition.LinkedTableName, false);
			if (t == null)
			{
				throw new TurboDBException("Linked table '{0}' not found.", null, linkColumnDefinition.LinkedTableName);
			}
			linkColumnDefinition.SetLinkedTable(t);
		}

		/// <summary>
		/// Builds the named system table with a fixed column layout. Level 0 becomes 5 in
		/// CreateBaseTable, and Default encryption takes the catalog's algorithm and password. The
		/// table is then filled from the open tables. The Fill methods write fields by position, so
		/// their field indexes must follow the column order defined here. A name that matches none
		/// of the branches creates nothing.
		/// </summary>
		public void CreateCatalogTable(string tableName)
		{
			if (tableName.IsTdbIdentifierEqual("sys_UserTables"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				// FillUserTablesTable sets only Name; FileName and Key are not set there.
				columns.Add(new StringColumnDefinition("Name", TurboDBType.WideString, ColumnOptions.None, 44));
				columns.Add(new StringColumnDefinition("FileName", TurboDBType.WideString, ColumnOptions.None, 255));
				columns.Add(new StringColumnDefinition("Key", TurboDBType.WideString, ColumnOptions.None, 40));
				CreateBaseTable("sys_UserTables", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserTablesTable(GetTable("sys_UserTables", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserColumns"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));	// ugly constant: table name in there is longer but contains a path 
				columns.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 128));
				// FillUserColumnsTable writes positions 0 to 8 in exactly this order, and writes
				// the ninth column, Specification, only when the opened table has it.
				columns.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
				columns.Add(new SimpleColumnDefinition("DataType", TurboDBType.Byte, ColumnOptions.None));
				columns.Add(new SimpleColumnDefinition("Nullable", TurboDBType.Boolean, ColumnOptions.None));
				columns.Add(new SimpleColumnDefinition("Precision", TurboDBType.SmallInt, ColumnOptions.Nullable));
				columns.Add(new SimpleColumnDefinition("ExpressionType", TurboDBType.Byte, ColumnOptions.None));
				columns.Add(new StringColumnDefinition("Expression", TurboDBType.WideString, ColumnOptions.Nullable, 255));
				columns.Add(new StringColumnDefinition("Specification", TurboDBType.WideString, ColumnOptions.Nullable, 255));		
				CreateBaseTable("sys_UserColumns", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserColumnsTable(GetTable("sys_UserColumns", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserTableConstraints"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("ConstraintName", TurboDBType.WideString, ColumnOptions.None, 80)); // ugly constant: contraint name in there is longer but contains a path 
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
				// The Fill method writes these same names, PrimaryKey, Unique, ForeignKey or
				// Check, as strings.
				columns.Add(new EnumColumnDefinition("ConstraintType", ColumnOptions.None, Domain.Domains.GetEnumDomain(new string[] { "PrimaryKey", "Unique", "ForeignKey", "Check" }, false)));
				CreateBaseTable("sys_UserTableConstraints", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserTableConstraintsTable(GetTable("sys_UserTableConstraints", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserKeyColumns"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ConstraintName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
				CreateBaseTable("sys_UserKeyColumns", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserKeyColumnsTable(GetTable("sys_UserKeyColumns", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserIndexes"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("IndexName", TurboDBType.WideString, ColumnOptions.None, 80));
				// FillUserIndexesTable writes IndexKind as the number 3 for full-text indexes and
				// 1 for every other index.
				columns.Add(new EnumColumnDefinition("IndexKind", ColumnOptions.None, Domain.Domains.GetEnumDomain(new string[] { "Hierarchical", "Calculated", "Full-text" }, false)));
				columns.Add(new SimpleColumnDefinition("IsUnique", TurboDBType.Boolean, ColumnOptions.None));
				CreateBaseTable("sys_UserIndexes", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserIndexesTable(GetTable("sys_UserIndexes", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserIndexColumns"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("IndexName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 80));
				columns.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
				columns.Add(new EnumColumnDefinition("SortDirection", ColumnOptions.None, Domain.Domains.GetEnumDomain(new string[] { "Ascending", "Descending" }, false)));
				CreateBaseTable("sys_UserIndexColumns", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserIndexColumnsTable(GetTable("sys_UserIndexColumns", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserRoutines"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				// This table keeps stored routine declarations rather than data derived from other
				// tables, so there is no Fill call, and UpdateTableSystemTables never erases it.
				// Unlike the other system tables, it has a primary key, on Name.
				columns.Add(new StringColumnDefinition("Name", TurboDBType.String, ColumnOptions.None, 40));
				columns.Add(new StringColumnDefinition("ReturnType", TurboDBType.String, ColumnOptions.Nullable, 80));
				columns.Add(new EnumColumnDefinition("Language", new string[] {"SQL", "CLR"}, ColumnOptions.None));
				columns.Add(new SimpleColumnDefinition("Declaration", TurboDBType.WideMemo, ColumnOptions.None));
				KeyDefinitionList keys = new KeyDefinitionList(10);
				Key primary = new Key(true);
				primary.AddColumn(columns.FindColumn("Name").ColumnIndex);
				keys.Add(primary);
				CreateBaseTable("sys_UserRoutines", 0, EncryptionAlgorithm.Default, null, columns, keys, null, null);
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserCheckConstraints"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.String, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ConstraintName", TurboDBType.String, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("CheckClause", TurboDBType.String, ColumnOptions.None, 1023));
				CreateBaseTable("sys_UserCheckConstraints", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserCheckConstraintsTable(GetTable("sys_UserCheckConstraints", true));
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserReferentialConstraints"))
			{
				ColumnDefinitionList columns = new ColumnDefinitionList();
				columns.Add(new StringColumnDefinition("TableName", TurboDBType.String, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ConstraintName", TurboDBType.String, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("ReferencedTableName", TurboDBType.String, ColumnOptions.None, 80));
				columns.Add(new StringColumnDefinition("UniqueConstraintName", TurboDBType.String, ColumnOptions.None, 80));
				// The rules know only NoAction and Cascade, so FillUserReferentialConstraintsTable
				// records Cascade for every action other than Reject, including SET NULL and SET
				// DEFAULT.
				columns.Add(new EnumColumnDefinition("UpdateRule", new string[] { "NoAction", "Cascade" }, ColumnOptions.None));
				columns.Add(new EnumColumnDefinition("DeleteRule", new string[] { "NoAction", "Cascade" }, ColumnOptions.None));
				CreateBaseTable("sys_UserReferentialConstraints", 0, EncryptionAlgorithm.Default, null, columns, null, null, null);
				FillUserReferentialConstraintsTable(GetTable("sys_UserReferentialConstraints", true));
			}
		}


		/// <summary>
		/// Erases each generated system table that exists, with its locker, so the next GetTable
		/// call for it rebuilds the table from the current catalog. The index tables are handled by
		/// UpdateIndexSystemTables at the end.
		/// </summary>
		public void UpdateTableSystemTables()
		{
			if (ExistsTable("sys_UserTables"))
				EraseBaseTable(GetTable("sys_UserTables", true) as BaseTable, true);
			if (ExistsTable("sys_UserColumns"))
				EraseBaseTable(GetTable("sys_UserColumns", true) as BaseTable, true);
			if (ExistsTable("sys_UserTableConstraints"))
				EraseBaseTable(GetTable("sys_UserTableConstraints", true) as BaseTable, true);
			if (ExistsTable("sys_UserKeyColumns"))
				EraseBaseTable(GetTable("sys_UserKeyColumns", true) as BaseTable, true);
			if (ExistsTable("sys_UserCheckConstraints"))
				EraseBaseTable(GetTable("sys_UserCheckConstraints", true) as BaseTable, true);
			if (ExistsTable("sys_UserReferentialConstraints"))
				EraseBaseTable(GetTable("sys_UserReferentialConstraints", true) as BaseTable, true);
			UpdateIndexSystemTables();
		}


		public void UpdateIndexSystemTables()
		{
			// Also callable on its own, to drop only the two index tables.
			if (ExistsTable("sys_UserIndexes"))
				EraseBaseTable(GetTable("sys_UserIndexes", true) as BaseTable, true);
			if (ExistsTable("sys_UserIndexColumns"))
				EraseBaseTable(GetTable("sys_UserIndexColumns", true) as BaseTable, true);
		}


		/// <summary>
		/// Returns the count after the increment; nothing in this class acts on the value.
		/// </summary>
		public int AddRef()
		{
			refCount++;
			return refCount;
		}

		public int Release()
		{
			refCount--;
			return refCount;
		}
        /// <summary>
        /// A stored null and a stored empty password are treated alike: either one matches only a
        /// null or empty argument. Otherwise the comparison is exact and case-sensitive. Example: a
        /// stored empty password accepts null, and a stored abc rejects ABC.
        /// </summary>
        internal bool IsPasswordCorrect(string password)
        {
            if (string.IsNullOrEmpty(this.password))
				return string.IsNullOrEmpty(password);

            return this.password == password;
        }
        internal void SetTempTablespace(Tablespace tablespace) 
		{
			// This is the tablespace CreateTemporaryTable probes for free names.
			this.tempTablespace = tablespace;
		}

		// implementation		
		protected void AssertOpen()
		{
			// Checked only in debug builds; release builds do nothing here.
			Debug.Assert(tablespace != null);
		}


		/// <summary>
		/// Builds the BaseTable from its parts and hands it to the public overload. A Default
		/// request takes the catalog's algorithm and password, falling back to None and an empty
		/// password while the catalog's algorithm is still Default. An explicit algorithm keeps the
		/// password passed in. Example: after Create has set an algorithm with a password, every
		/// table asked for with Default gets both.
		/// </summary>
		private void CreateBaseTable(LocalSession session, string tableName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password,
			ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys,
			bool temporary)
		{
			BaseTable table = new BaseTable(tableName, this, temporary);
			table.TableLevel = tableLevel;

			// impose the encryption algorithm of the catalog if none is defined
			if (encryptionAlgorithm == EncryptionAlgorithm.Default)
			{
				if (this.encryptionAlgorithm == EncryptionAlgorithm.Default)
					encryptionAlgorithm = EncryptionAlgorithm.None;
				else
					encryptionAlgorithm = this.encryptionAlgorithm;
				if (this.password == null)
					password = "";
				else
					password = this.password;
			}
			
			// create encryption
			table.Encryption = Encryption.CreateEncryption(encryptionAlgorithm, password);

			// create lowest level stuff: columns, keys, check constraints and foreign keys
			table.ColumnDefinitions = columnDefinitions;
			// Keys, checks and foreign keys are added in this order after the columns, and a null
			// list just skips its part.
			if (keys != null)
				foreach (Key k in keys)
					table.CreateKey(k);
			if (constraints != null)
				foreach (CheckConstraint c in constraints)
					table.AddCheck(c);
			if (foreignKeys != null)
				foreach (ForeignKey f in foreignKeys)
					table.AddForeignKey(f);
			CreateBaseTable(table, password);
		}

		private BaseTable OpenBaseTable(string tableName)
		{
			// Opens through the master session as a permanent table.
			return OpenBaseTable(masterSession, tableName, false);
		}

		private BaseTable OpenBaseTable(LocalSession session, string tableName, bool temporary)
		{
			BaseTable table = new BaseTable(tableName, this, temporary);
			
			// The locker has always this structure: "<tablespace name>.<table name>"
			// This is also used when renaming the table (This is done in corresponding DBORename method)
			ILocker locker;
			lock (tables)
			{
				Log.LogTrace("Opening table {0}", tableName);
				// The locker name is the tablespace file name, a dot and the table name, and
				// RenameBaseTable keeps it in step when the name changes. Every call adds a new
				// locker, which CloseBaseTable, the bool overload of EraseBaseTable and
				// ReplaceBaseTable remove again.
				locker = Database.TheDatabase.LockManager.AddLocker(Name + "." + table.Name);     // for every open table there has to be a locker for reading and writing
				try
				{
					table.Open(locker, password);
					// The table joins the list before Setup and linking, so the LinkTo loop also
					// reaches the new table itself, and tables already open can resolve their
					// references to it.
					tables.Add(table);
					table.Setup(false);
					// link the new table to all other tables that may require it
					foreach (Table t in tables)
						t.LinkTo(table);
					table.PrepareExpressions();
				}
				catch (Exception)
				{
					// On any failure the table is closed, taken out of the list and its locker
					// removed before the exception is rethrown, so the list and the lock manager
					// are as before the call.
					table.Close();
					tables.Remove(table);
					Database.TheDatabase.LockManager.RemoveLocker(locker);
					throw;
				}
			}
			return table;
		}

		/// <summary>
		/// Finds an open base table by its file. A null or empty name gives null. A name without an
		/// extension is tried as .dat, then as .rel. A bare file name is compared with the file
		/// name part of each table's path, and a name with a directory is compared with the full
		/// path, both ignoring case. Example: Orders finds a table stored at data/Orders.dat, while
		/// other/Orders.dat does not.
		/// </summary>
		private Table FindLoadedTable(string name)
		{
			Table t = null;

			if (name != null && name != "")
			{
				lock (tables)
					if (System.IO.Path.GetExtension(name).Length == 0)
					{
						t = FindLoadedTable(System.IO.Path.ChangeExtension(name, ".dat"));
						if (t == null)
							t = FindLoadedTable(System.IO.Path.ChangeExtension(name, ".rel"));
					}
					else if (System.IO.Path.GetDirectoryName(name) == "")
					{
						foreach (Table tl in tables)
						{
							if ((tl is BaseTable) && 
								  string.Compare(System.IO.Path.GetFileName((tl as BaseTable).FilePath), name, StringComparison.InvariantCultureIgnoreCase) == 0)
							{
								t = tl;
								break;
							}
						}
					}
					else foreach (Table tl in tables)
						{
							if ((tl is BaseTable) && string.Compare((tl as BaseTable).FilePath, name, StringComparison.InvariantCultureIgnoreCase) == 0)
							{
								t = tl;
								break;
							}
						}
			}
			return t;
		}

		void EnsureForeignKeyOpen(Table table, ForeignKey foreignKey)
		{
			// Sets up a foreign key lazily, the first time it is needed. Any setup error becomes a
			// TurboDBConstraintViolationException carrying the key's name and SQL text, with the
			// original error as the inner exception.
			if (!foreignKey.IsValid)
			{
				try
				{
					SetupForeignKey(table, foreignKey);
				}
				catch (Exception exc)
				{
					throw new TurboDBConstraintViolationException(foreignKey.Name, foreignKey.SqlText, exc);
				}
			}
		}

		/// <summary>
		/// Builds DELETE FROM the child table WHERE each child key column equals the matching old_
		/// parameter. The parameters are named after the parent's key columns and typed with their
		/// domains.
		/// </summary>
		private BlockStatement CreateForeignKeyDeleteStatement(Table childTable, Table parentTable, ForeignKey foreignKey)
		{
			BlockStatement block = new BlockStatement(this.masterSession, null);
			DeleteStatement deleteStmt = new DeleteStatement(this.masterSession);
			// define table reference, search condition and assignments
			deleteStmt.SetTableName(childTable.Name);
			deleteStmt.SetSearchCondition(CreateForeignKeySearchCondition(childTable, parentTable, foreignKey));
			// define parameters
			for (int i = 0; i < foreignKey.ParentIndex.Definition.Length; ++i)
			{
				ColumnDefinition cd = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
				block.Parameters.AddParameter("old_" + cd.Name, cd.Domain);
			}
			block.AddStatement(deleteStmt);
			return block;
		}


		/// <summary>
		/// Here t is the child table and table the parent; the result compares each child foreign
		/// key column with the old_ parameter of the parent key column at the same position.
		/// </summary>
		private SearchCondition CreateForeignKeySearchCondition(Table t, Table table, ForeignKey fk)
		{
			BooleanTerm sc = null;
			// Only as many column pairs are compared as both definitions have.
			int length = System.Math.Min(fk.Index.Definition.Length, fk.ParentIndex.Definition.Length);
			// Building from the last pair backwards puts the first pair at the head of the chain.
			// Example: child columns (CustId, Region) against parent (Id, Region) give CustId =
			// old_Id followed by Region = old_Region.
			for (int i = length - 1; i >= 0; --i)
			{
				sc = new BooleanTerm(new ScalarComparison(false, new Expression(new ColumnReference(null, t.ColumnDefinitions[((IndexVector)fk.Index.Definition)[i].ColumnIndex].Name)),
				  new Expression(new ColumnReference("old_" + table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[i].ColumnIndex].Name)), ComparisonOperator.Equal), sc);
			}
			return new SearchCondition(sc, null);
		}

		private BlockStatement CreateForeignKeySelectStatement(Table childTable, Table parentTable, ForeignKey foreignKey)
		{
			// Wraps a query over the child table, filtered by the same condition, in a block that
			// declares the old_ parameters.
			BlockStatement block = new BlockStatement(this.masterSession, null);
			//define table reference, search condition and selection condition
			Query q = new Query(this.MasterSession, new TableProjection(this.MasterSession,
				new TableFilter(this.MasterSession, CreateForeignKeySearchCondition(childTable, parentTable, foreignKey), new TableAccess(this.MasterSession, childTable.Name, childTable.Name, false))));
			// define parameters
			for (int i = 0; i < foreignKey.ParentIndex.Definition.Length; ++i)
			{
				ColumnDefinition cd = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
				block.Parameters.AddParameter("old_" + cd.Name, cd.Domain);
			}
			block.AddStatement(q);
			return block;
		}

		private BlockStatement CreateForeignKeyUpdateStatement(Table childTable, Table parentTable, ForeignKey foreignKey)
		{
			// Builds UPDATE on the child table WHERE the key equals the old_ values, setting the
			// key columns to the new_ values. Both parameter sets are named after the parent's
			// columns, matching what AdjustForeignKeys binds.
			BlockStatement block = new BlockStatement(this.masterSession, null);
			UpdateStatement updateStmt = new UpdateStatement(this.MasterSession);
			// define table reference, search condition and assignments
			updateStmt.SetTableName(childTable.Name);
			updateStmt.SetSearchCondition(CreateForeignKeySearchCondition(childTable, parentTable, foreignKey));
			// define assignments and parameters
			for (int i = 0; i < foreignKey.ParentIndex.Definition.Length; ++i)
			{
				ColumnDefinition cd = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
				// Columns are paired by position: child key column i receives new_ plus the name
				// of parent key column i.
				updateStmt.AddAssignment(new Assignment(childTable.ColumnDefinitions[((IndexVector)foreignKey.Index.Definition)[i].ColumnIndex].Name,
					new Expression(new ColumnReference("new_" + cd.Name))));
				block.Parameters.AddParameter("old_" + cd.Name, cd.Domain);
				block.Parameters.AddParameter("new_" + cd.Name, cd.Domain);
			}
			block.AddStatement(updateStmt);
			return block;
		}

		private void FillUserTablesTable(Table userTablesTable)
		{
			// insert data
			Accessor ac = new Accessor(userTablesTable, null, null);
			// Adds one row per base table whose name does not start with sys_, compared ignoring
			// case, and commits after the accessor is disposed.
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))
				{
					ac.AddNew();
					ac.Fields[0].SetString(table.Name, false);							// Name
					ac.Post();
				}
			}
			ac.Dispose();
			userTablesTable.CommitChanges();
		}

		private void FillUserColumnsTable(Table userColumnsTable)
		{
			// insert data
			Accessor ac = new Accessor(userColumnsTable, null, null);
			// Writes one row per column of each base table whose name does not start with sys_;
			// the field positions follow the layout in CreateCatalogTable.
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))
				{
					foreach (ColumnDefinition cd in table.ColumnDefinitions)
					{
						ac.AddNew();
						ac.Fields[0].SetString(table.Name, false);							// TableName
						ac.Fields[1].SetString(cd.Name, false);								// ColumnName
						// The ordinal is 1-based: column index 0 is stored as 1.
						ac.Fields[2].SetLong((cd.ColumnIndex + 1), false);		 			// Ordinal Position
						// The column type is stored as its byte value, matching the Byte column
						// DataType.
						ac.Fields[3].SetLong((byte)cd.ColumnType, false);					// TurboDB-DataType
						ac.Fields[4].SetLong(cd.Nullable ? 1 : 0, false);					// Nullability
						switch (cd.ColumnType)
						{
							case TurboDBType.String:
							case TurboDBType.WideString:
								// For string columns, Precision holds the maximum length, for
								// example 255 for a column declared with that length.
								ac.Fields[5].SetLong((cd as StringColumnDefinition).MaxLength, false);
								break;
							case TurboDBType.Float:
								ac.Fields[5].SetLong((cd as FloatColumnDefinition).Precision, false);
								break;
							case TurboDBType.Time:								// Time/Date/DateTime have a variable precision
								ac.Fields[5].SetLong((cd as TimeColumnDefinition).Precision, false);
								break;
							default:
								// Types without a precision get null, which the nullable Precision
								// column allows.
								ac.Fields[5].SetToDBNull();
								break;
						}

						// manage computed column stuff: 0 = none, 1 = default, 2 = computed
						ac.Fields[6].SetLong(
							cd.ExpressionText == null ?					// Computed Column Type
								0 : 
								cd.HasDefaultExpression ? 1 : 2, 
							false);
						// Expression stays null for a plain column and otherwise holds the default
						// or computed expression text.
						if (cd.ExpressionText == null)
							ac.Fields[7].SetToDBNull();						// Computed column expression
						else
							ac.Fields[7].SetString(cd.ExpressionText, false);

						// manage specification
						if (ac.Table.ColumnCount >= 9)
						{
							// Reached only when the target table has a ninth column,
							// Specification; with fewer columns, this part is skipped and the row
							// is posted without it.
							switch (cd.ColumnType)
							{
								case TurboDBType.Link:
								case TurboDBType.Relation:
									ac.Fields[8].SetString((cd as LinkColumnDefinition).LinkedTableName, false);
									break;
								case TurboDBType.Enum:
									ac.Fields[8].SetString((cd as EnumColumnDefinition).GetEnumStrings(','), false);
									break;
								case TurboDBType.AutoInc:
									ac.Fields[8].SetString((cd as AutoIncColumnDefinition).Indication, false);
									break;
								default:
									ac.Fields[8].SetToDBNull();
									break;
							}
						}
						ac.Post();
					}
				}
			}
			ac.Dispose();
			userColumnsTable.CommitChanges();
		}

		private void FillUserKeyColumnsTable(Table userKeyColumnsTable)
		{
			// insert data
			Accessor ac = new Accessor(userKeyColumnsTable, null, null);
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))
				{
					foreach (Key key in table.Keys)
					{
						// Ordinals restart at 1 for each key and follow the key's column order.
						int ordinal = 0;
						foreach (int columnIndex in key.Columns)
						{
							ordinal++;
							ac.AddNew();
							ac.Fields[0].SetString(table.Name, false);						// TableName
							ac.Fields[1].SetString(key.Name, false);							// ConstraintName
							ac.Fields[2].SetString(table.ColumnDefinitions[columnIndex].Name, false); // ColumnName
							ac.Fields[3].SetLong(ordinal, false);				// Ordinal
							ac.Post();
						}
					}
				}

				// get foreign keys
				foreach (ForeignKey foreignKey in table.ForeignKeys)
				{
					// This loop sits outside the base table filter above, so the foreign keys of
					// every listed table are entered. A key whose specification cannot be parsed
					// is skipped silently, and any rows it already added stay.
					try
					{
						// parse definition and get mapping table
						IndexVector indexDefinition = table.ParseHierarchicalIndexSpec(foreignKey.IndexSpecification);
						// get columns
						for (short i = 0; i < indexDefinition.Length; ++i)
						{
							ac.AddNew();
							ac.Fields[0].SetString(table.Name, false);						// TableName
							ac.Fields[1].SetString(foreignKey.Name, false);					// ConstraintName
							// The parsed index vector maps each position of the foreign key to a
							// column index of the table.
							short colIndex = indexDefinition.GetColumnIndex(i);		// Mapping
							ac.Fields[2].SetString(table.ColumnDefinitions[colIndex].Name, false);// ColumnName
							ac.Fields[3].SetLong(i + 1, false);				// Ordinal
							ac.Post();
						}
					}
					catch (Exception)    // Foreign Key was committed but not yet setup
					{ }

				}
			}
			ac.Dispose();
			userKeyColumnsTable.CommitChanges();
		}

		private void FillUserCheckConstraintsTable(Table userCheckConstraintsTable)
		{
			// insert data
			Accessor ac = new Accessor(userCheckConstraintsTable, null, null);
			// Writes one row per check constraint of each base table whose name does not start
			// with sys_, storing the search condition text as the clause.
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))
				{
					foreach (CheckConstraint check in table.Checks)
					{
						ac.AddNew();
						ac.Fields[0].SetString(table.Name, false);			// TableName
						ac.Fields[1].SetString(check.Name, false);			// ConstraintName
						ac.Fields[2].SetString(check.SearchConditionText, false);	// CheckClause
						ac.Post();
					}
				}
			}
			ac.Dispose();
			userCheckConstraintsTable.CommitChanges();
		}

		private void FillUserTableConstraintsTable(Table userTableConstraintsTable)
		{
			// insert data
			Accessor ac = new Accessor(userTableConstraintsTable, null, null);
			// Writes keys, checks and foreign keys in that order for each base table whose name
			// does not start with sys_. Note that this table puts ConstraintName before TableName,
			// unlike the other catalog tables.
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))		// skip views
				{
					// enter Keys
					foreach (Key key in table.Keys)
					{
						ac.AddNew();
						ac.Fields[0].SetString(key.Name, false);			// ConstraintName
						ac.Fields[1].SetString(table.Name, false);			// TableName
						// A key counts as PrimaryKey when IsPrimary is set and as Unique
						// otherwise.
						ac.Fields[2].SetString(key.IsPrimary ? "PrimaryKey" : "Unique", false);	// ConstraintType
						ac.Post();
					}

					// enter checks
					foreach (CheckConstraint check in table.Checks)
					{
						ac.AddNew();
						ac.Fields[0].SetString(check.Name, false);			// ConstraintName
						ac.Fields[1].SetString(table.Name, false);			// TableName
						ac.Fields[2].SetString("Check", false);			// ConstraintType
						ac.Post();
					}

					// enter foreign keys
					foreach (ForeignKey foreignKey in table.ForeignKeys)
					{
						ac.AddNew();
						ac.Fields[0].SetString(foreignKey.Name, false);			// ConstraintName
						ac.Fields[1].SetString(table.Name, false);			// TableName
						ac.Fields[2].SetString("ForeignKey", false);			// ConstraintType
						ac.Post();
					}

				}
			}
			ac.Dispose();
			userTableConstraintsTable.CommitChanges();
		}

		private void FillUserIndexesTable(Table userIndexesTable)
		{
			// insert data
			Accessor ac = new Accessor(userIndexesTable, null, null);
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))		// skip views
				{
					foreach (Index index in table.Indexes)
					{
						ac.AddNew();
						ac.Fields[0].SetString(table.Name, false);			// TableName
						ac.Fields[1].SetString(index.Name, false);			// IndexName
						// Only full-text indexes are marked separately, with 3; every other index
						// gets 1.
						if (index.IsFulltext)
							ac.Fields[2].SetLong(3, false);					// IndexKind
						else
							ac.Fields[2].SetLong(1, false);
						ac.Fields[3].SetLong(index.IsUnique ? 1 : 0, false);	// IsUnique
						ac.Post();
					}
				}
			}
			ac.Dispose();
			userIndexesTable.CommitChanges();
		}

		private void FillUserIndexColumnsTable(Table userIndexColumnsTable)
		{
			// insert data
			Accessor ac = new Accessor(userIndexColumnsTable, null, null);
			foreach (Table table in tables)
			{
				if (table is BaseTable && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))		// skip views
				{
					foreach (Index index in table.Indexes)
					{
						// Calculated indexes have no plain column list, so they get no rows here.
						if (!index.IsCalculated)
						{
							// enter columns
							if (index.IsFulltext)
							{
								for (int ordinal = 0; ordinal < (index.Definition as FulltextIndexDefinition).ColumnCount; ++ordinal)
								{
									ac.AddNew();
									ac.Fields[0].SetString(table.Name, false);								// TableName
									ac.Fields[1].SetString(index.Name, false);								// IndexName
									ac.Fields[2].SetString((index.Definition as FulltextIndexDefinition).GetColumnName(ordinal), false);		// ColumnName
									ac.Fields[3].SetLong(ordinal + 1, false);							// Ordinal
									// Full-text columns are always recorded as ascending, 1.
									ac.Fields[4].SetLong(1, false);										// SortDirection
									ac.Post();
								}
							}
							else
							{
								for (int ordinal = 0; ordinal < index.Definition.Length; ++ordinal)
								{
									ac.AddNew();
									ac.Fields[0].SetString(table.Name, false);								// TableName
									ac.Fields[1].SetString(index.Name, false);								// IndexName
									ac.Fields[2].SetString(table.ColumnDefinitions[((IndexVector)index.Definition).GetColumnIndex(ordinal)].Name, false);		// ColumnName
									ac.Fields[3].SetLong(ordinal + 1, false);								// Ordinal
									// Descending columns are stored as 2 and ascending ones as 1,
									// matching the positions of Ascending and Descending in the
									// SortDirection enum, counted from 1.
									ac.Fields[4].SetLong(index.Definition.IsDescending(ordinal) ? 2 : 1, false);		// SortDirection
									ac.Post();
								}
							}
						}
					}
				}
			}
			ac.Dispose();
			userIndexColumnsTable.CommitChanges();
		}

		private void FillUserReferentialConstraintsTable(Table userReferentialConstraintsTable)
		{
			// insert data
			Accessor ac = new Accessor(userReferentialConstraintsTable, null, null);
			Key key;
			// The whole fill, including dispose and commit, runs under the list lock;
			// EnsureForeignKeyOpen may open parent tables, which the reentrant lock allows.
			lock (tables)			// for exclusive access when iterating
			{
				foreach (Table table in tables)
					if (table is BaseTable && !Database.IsSystemTableName(table.Name))
					{
						foreach (ForeignKey fk in table.ForeignKeys)
						{
							ac.AddNew();
							ac.Fields[0].SetString(table.Name, false);	// TableName
							ac.Fields[1].SetString(fk.Name, false);		// ConstraintName
							ac.Fields[2].SetString(fk.ParentTableName, false);	// ReferencedTableName
							try
							{
								// Setting the key up here ensures ParentTable is linked before its
								// keys are searched. A failure writes ERROR! into the unique
								// constraint column instead of stopping the fill.
								EnsureForeignKeyOpen(table, fk);
								// Looks for a key of the parent whose columns match the referenced
								// column list; when none matches, an error text is written in
								// place of the key name.
								key = fk.ParentTable.FindKeyForSpecification(fk.ParentIndexSpecification);
								if (key != null)
									ac.Fields[3].SetString(key.Name, false);	// UniqueConstraintName
								else
									ac.Fields[3].SetString("ERROR: Key in referenced table not found", false);	// UniqueConstraintName
							}
							catch (Exception)
							{
								ac.Fields[3].SetString("ERROR!", false);			// UniqueConstraintName
							}
							// Only Reject is written as NoAction, and every other action is
							// written as Cascade, since the enum offers just these two names.
							ac.Fields[4].SetString((fk.UpdateAction == ForeignKey.Action.Reject) ? "NoAction" : "Cascade", false);	// UpdateRule
							ac.Fields[5].SetString((fk.DeleteAction == ForeignKey.Action.Reject) ? "NoAction" : "Cascade", false);	// DeleteRule
							ac.Post();
						}
					}
				ac.Dispose();
				userReferentialConstraintsTable.CommitChanges();
			}
		}

		// data members

		private List<Table> tables = new List<Table>(100);
		private string tempDirectory = null;
        /// <summary>
        /// Created by Open and used for parsing, for foreign key action statements and for opening
        /// tables through the private overloads.
        /// </summary>
        private LocalSession masterSession = null;
		private Tablespace tablespace;
		private Tablespace tempTablespace = null;
		/// <summary>
		/// Default until Create, OpenAllTables or CreateBaseTable settles it; while it stays
		/// Default, tables asked for with Default encryption get none.
		/// </summary>
		private EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.Default;
		/// <summary>
		/// Shared default password for opening tables and for new tables asked for with Default
		/// encryption.
		/// </summary>
		private string password;
		/// <summary>
		/// Created with room for 100 routines; Close clears it.
		/// </summary>
		private RoutineList userRoutines = new RoutineList(100);
		/// <summary>
		/// Changed only by AddRef and Release, starting at 0.
		/// </summary>
		private int refCount;
	}
}
