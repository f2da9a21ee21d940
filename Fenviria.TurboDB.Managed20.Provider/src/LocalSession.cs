using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// This is the implementation of ISessionServices. It provides direct access to the DB kernel.
	/// </summary>
	internal class LocalSession: ISessionServices {

		/// <summary>
		/// Returns the Location property of this session's main catalog.
		/// </summary>
		internal string Location {
			// The location is the file name of the main catalog's tablespace, so this throws while
			// no catalog is open.
			get { return mainCatalog.Tablespace.FileName; }
		}

		/// <summary>
		/// Returns the main catalog used by this session.
		/// </summary>
		internal Catalog MainCatalog {
			get { return mainCatalog; }
		}

		/// <summary>
		/// Gets or sets the temporary directory used by this session.
		/// </summary>
		internal string TemporaryDirectory {
			get { return temporaryDirectory; }
			set { temporaryDirectory = value; }
		}

		/// <summary>
		/// Returns the cultureInfo used by this session.
		/// </summary>
		public CultureInfo CultureInfo {
			get { return cultureInfo; }
		}

		internal ILockClient LockClient {
			get { return lockClient; }
		}

		/// <summary>
		/// The transaction currently running on this session or null if there is none. Can be used as a flag whether a transaction is 
		/// running.
		/// </summary>
		internal Transaction CurrentTransaction {
			// A finished or rolled-back transaction stays in the field so it can be restarted, but
			// it is reported as null here.
			get {
				if (transaction == null)
					return null;
				if (transaction.State == TransactionState.Running)
                                {
					return transaction;
                                }
				return null;
			}
		}


		/// <summary>
		/// Constructs a local session.
		/// </summary>
		internal LocalSession() {
		}


		/// <summary>
		/// Opens the database in the file located at location. All tables are closed, and all temp tables 
		/// are deleted. If the database was encrypted or compressed it, is decrypted or decompressed 
		/// on the fly. 
		/// If the specified password is null or empty string there will be used the password 
		/// specified in the tabe descriptor files instead.
		/// </summary>
		internal void Open(string location, string password, int cacheSizeMB, int timeout) {
			// The culture is captured at open time and does not follow later changes to the
			// current culture.
			cultureInfo = CultureInfo.CurrentCulture;
			string catalogName = Database.TheDatabase.GetCatalogName(location);
			mainCatalog = Database.TheDatabase.OpenCatalog(catalogName, password, false, cacheSizeMB, timeout);
			lockClient = Database.TheDatabase.LockManager.CreateClient();
			// The password is kept so CompressDatabase can reopen the database after closing it.
			this.password = password;
		}


		/// <summary>
		/// Ends the database session. If there are running transactions, they are canceled. All tables are
		/// closed. All temp tables are deleted.
		/// </summary>
		internal void Finish() {
			// A session that is not open is left alone, so Finish and Close may be called more
			// than once.
			if (!IsOpen())
				return;
			if (transaction != null) {
				// A running transaction is rolled back before the redo log is deleted, because the
				// rollback reads its modifications from that log.
				if (transaction.State == TransactionState.Running)
					RollbackTransaction();
				transaction.Dispose();
				transaction = null;
				File.Delete(CalcRedoLogFileName());
			}
			// Each command removes itself through UnregisterCommand when disposed, so the last
			// entry is disposed until the list is empty.
			if (commands.Count > 0)
				do {
					commands[commands.Count-1].Dispose();
				} while (commands.Count > 0); 
			// Make sure everything changed is written to disk.
			MainCatalog.CommitChanges();
		}


		/// <summary>
		/// Ends the database session. If there are running transactions, they are canceled. All tables are
		/// closed. All temp tables are deleted. The database file to close.
		/// </summary>
		internal void Close() {
			// Finish does not release the catalog; Close also hands it back to the database so its
			// shared resources are freed.
			if (!IsOpen())
				return;
			Finish();
			// Release shared resources.
			Database.TheDatabase.CloseCatalog(mainCatalog.Name);
			mainCatalog = null;
		}


		/// <summary>
		/// Returns true, if the database file is open in this session.
		/// </summary>
		/// <returns></returns>
		internal bool IsOpen() {
			return (mainCatalog != null);
		}


		/// <summary>
		/// Creates the file specified with location and an empty database in it. 
		/// </summary>
		internal void CreateDatabase(string location, EncryptionAlgorithm encryptionAlgorithm, string password) {
			// A location without an extension gets ".tdbd"; an existing extension is kept
			// unchanged.
			if (Path.GetExtension(location) == String.Empty)
				location = Path.ChangeExtension(location, ".tdbd");
			// The full path, because the catalog is found again under the name its session opens.
			Database.TheDatabase.CreateCatalog(Database.TheDatabase.GetCatalogName(location), encryptionAlgorithm, password);
		}


		/// <summary>
		/// The session must be open: the table system tables are updated and the location is read
		/// before closing, since both need the open catalog.
		/// </summary>
		internal void CompressDatabase() {
			// Make sure the Tables tables contain the correct data.
			MainCatalog.UpdateTableSystemTables();
			// Logout from database.
			string location = Location;
			// The session is closed before compressing so the tablespace file is not held open
			// during the rewrite.
			Close();
			// Compress database.
			List<string> active = new List<string>();
			this.PageManager.CompressTablespace(location, active);
			// Login again.
			Open(location, password, DefaultCacheSize, DefaultTimeout);
		}


		/// <summary>
		/// Repairs a potentially corrupted database. This is done by creating a new database, copying 
		/// the tables of the corrupted database to the new one, copying all tables, row by row, into
		/// the new database and replacing the old database file with the new one.
		/// 
		/// If a backup table that was left over from a previous repair, it will be overwritten.
		/// </summary>
		internal void RepairDatabase(RepairOptions options) {
			string attempt = MainCatalog.Tablespace.FileName;
			// For "data.tdbd" the backup is "data_old.tdbd" and the new file is "data_new.tdbd",
			// both in the same directory.
			string backupFileName = Path.Combine(Path.GetDirectoryName(attempt), Path.GetFileNameWithoutExtension(attempt) + "_old" + Path.GetExtension(attempt));
			// Delete database backup left over from previous repair.
			if (File.Exists(backupFileName)) {
				// An existing backup is only overwritten when ErasePreviousBackup is set;
				// otherwise the repair stops before touching anything.
				if ((options & RepairOptions.ErasePreviousBackup) == 0)
					throw new TurboDBException("Repair backup file '{0}' already exists. Delete the file or execute repair with the delete option.", (Exception)null, backupFileName);
				try {
					File.Delete(backupFileName);
				} catch (UnauthorizedAccessException ex) {
					throw new TurboDBException("Cannot delete old repair backup file '{0}'. Make sure you have the required permissions.", ex, backupFileName);
				} catch (IOException ex) {
					throw new TurboDBException("Cannot delete old repair backup file '{0}'. Make sure you have the required permissions.", ex, backupFileName);
				}
			}
			// Create new database.
			string tempName = Path.Combine(Path.GetDirectoryName(attempt), Path.GetFileNameWithoutExtension(attempt) + "_new" + Path.GetExtension(attempt));
			if (File.Exists(tempName))
				File.Delete(tempName);
			// The password is read while the catalog is still open, because the session is closed
			// before the final Open needs it.
			string passwd = MainCatalog.Password;
			Database.TheDatabase.CreateCatalog(tempName, MainCatalog.EncryptionAlgorithm, MainCatalog.Password);
			// Copy tables and their data.
			Catalog newCatalog = Database.TheDatabase.OpenCatalog(tempName, mainCatalog.Password, false, DefaultCacheSize, DefaultTimeout);
			try {
				newCatalog.CopyTables(MainCatalog, options);
			} catch (Exception) {
				// Delete temp database file so that there is no trash.
				File.Delete(tempName);
				// Rethrow exception
				throw;
			} finally {
				// The new catalog is closed whether or not copying succeeded, and the thread then
				// pauses for one second before the files are moved.
				Database.TheDatabase.CloseCatalog(newCatalog.Name);
				System.Threading.Thread.Sleep(1000);
			}
			// The session is closed before the files are renamed so the original database file is
			// not held open.
			Close();	// Closes this session.
			// Rename old database and copy new one to old location.
			try {
				// The original is renamed to the backup first, so a failure while moving the new
				// file still leaves the old data under one of the two names.
				File.Move(attempt, backupFileName);
				try {
					// If this move fails, the backup is moved back to the original name and the
					// new file is deleted before the exception is passed on.
					File.Move(tempName, attempt);
				} catch (Exception) {
					// Try to move old database back to its original name and location.
					File.Move(backupFileName, attempt);
					File.Delete(tempName);
					throw;
				}
			} catch (IOException ex) {
				// The new file is removed so a failed rename leaves only the original database
				// behind.
				File.Delete(tempName);
				throw new TurboDBException("Could not rename original database to '{0}'. Repair cancelled. Check whether you have the required permission.", ex, backupFileName);
			} finally {
				// Open a session for the repaired table again.
				Open(attempt, passwd, DefaultCacheSize, DefaultTimeout); 
			}
		}


		/// <summary>
		/// Closes only one table of the database.
		/// </summary>
		/// <param name="table"></param>
		internal void CloseBaseTable(BaseTable table) {
			MainCatalog.CloseBaseTable(table);
		}


		/// <summary>
		/// Creates a new table.
		/// </summary>
		internal void CreateBaseTable(string tableName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password, 
			ColumnDefinitionList columnDefinitions, KeyDefinitionList keyDefinitions, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys) {
			mainCatalog.CreateBaseTable(tableName, tableLevel, encryptionAlgorithm, password, columnDefinitions, keyDefinitions, constraints, foreignKeys);
		}


		/// <summary>
		/// The temporary tablespace is created on first use, so this works even if no temporary
		/// table existed before.
		/// </summary>
		internal BaseTable CreateAndOpenTemporaryTable(string baseName, ColumnDefinitionList columnDefinitions) {
			EnsureTempTablespaceAvailable();
			return MainCatalog.CreateTemporaryTable(this, baseName, TurboDBTableType.Temporary, EncryptionAlgorithm.Default, null, columnDefinitions, null, null, null);
		}


		internal void EraseBaseTable(BaseTable table) {
			MainCatalog.EraseBaseTable(table);
		}


		/// <summary>
		/// Opens the database's table.
		/// </summary>
		internal Table GetTable(string name) {
			return mainCatalog.GetTable(name, false);
		}


		internal RoutineInfo FindUserRoutine(string name, IEnumerable<TurboDBType> parameterTypes) {
			RoutineInfo routine = MainCatalog.UserRoutines.FindRoutine(name, parameterTypes);
			return routine;
		}


		internal void MayCommitChanges() {
			// Changes are written when the page cache for the catalog is full, or on the call
			// after 10000 counted changes.
			if (PageManager.IsCacheSizeReached(MainCatalog.Name) || changeCount >= changesPerFlush) {
				MainCatalog.CommitChanges();
				changeCount = 0;
			} else {
				changeCount++;
			}
		}


        //---------------------------------------------------------------------------------------------------
        #region Transactions and Recovery 


        /// <summary>
        /// Starts a new transaction or restarts an old one.
        /// </summary>
        internal void BeginTransaction() {
			if (transaction == null) {
				// OpenOrCreate reuses an existing redo log file with the same base name and the
				// extension ".tdbr".
				Stream fstream = File.Open(CalcRedoLogFileName(), FileMode.OpenOrCreate); // Open or create new redo log.
				transaction = new Transaction(fstream);
				// The transaction object is created only once per session and then reused; a later
				// call only restarts it.
				MainCatalog.SetModificationLog(transaction);
			} else {
				// A transaction that exists but is not in the Inactive state cannot be
				// restarted, so only one transaction runs at a time.
				if (transaction.State != TransactionState.Inactive)
					throw new InvalidOperationException("There is already a transaction running.");
			}
			transaction.StartTransaction();
		}


		/// <summary>
		/// Commits the current transaction.
		/// </summary>
		internal void CommitTransaction() {
			if ((transaction == null) || (transaction.State != TransactionState.Running))
				throw new InvalidOperationException("No transaction running");
			// The transaction ends before the catalog commits, and locks are released only after
			// the data is on disk.
			transaction.EndTransaction();
			MainCatalog.CommitChanges();
            // release all client read and write locks.
            lockClient.ReleaseAllLocks();
		}


		/// <summary>
		/// Rolls back the current transaction.
		/// </summary>
		internal void RollbackTransaction() {
			if ((transaction == null) || (transaction.State != TransactionState.Running))
				throw new InvalidOperationException("No transaction running");
			// Start rollback
			transaction.StartRollback();
			// Deleting a record moves the table's last record into its place, and undoing a
			// deletion appends the record again. So moved maps, per table, the record numbers in
			// the log to the places those records have now.
			Dictionary<string, Dictionary<int, int>> moved = new Dictionary<string, Dictionary<int, int>>();
			for (;;) {
				string tableName;
				// Modifications are undone one after another until the log returns type 0; types
				// 1, 2 and 3 stand for append, replace and delete.
				byte modType = transaction.GetNextModification(out tableName);
				if (modType == 0)
					break;
				byte[] recordBuffer = new byte[BaseTable.MaxRecordSize];
				byte[] origin = new byte[BaseTable.MaxRecordSize];
				RecordBlob[] longFieldInfo = new RecordBlob[BaseTable.MaxColumnCount];
				Table table = GetTable(tableName);
				Dictionary<int, int> places;
				if (!moved.TryGetValue(tableName, out places))
					moved.Add(tableName, places = new Dictionary<int, int>());
				int recordNo, place;
				switch (modType) {
					case 1: 
						transaction.GetAppendInfo(out recordNo, null, null);
						// An appended record is undone by deleting it. The last record takes its place.
						place = PlaceOf(places, recordNo);
						int lastRecordNo = table.RecordCount;
						table.ReadDeleteRecord(place, recordBuffer);
						foreach (KeyValuePair<int, int> entry in places)
							if (entry.Value == table.RecordCount + 1) lastRecordNo = entry.Key;
						places[lastRecordNo] = place;
						places.Remove(recordNo);
						break;
					case 2:
						transaction.GetReplaceInfo(out recordNo, recordBuffer, longFieldInfo, null, null);
						// A replaced record is undone by writing back the old image stored in the
						// log.
						table.ReadReplaceRecord(PlaceOf(places, recordNo), origin, recordBuffer, longFieldInfo);
						break;
					case 3:
						transaction.GetDeleteInfo(out recordNo, recordBuffer, longFieldInfo);
						// A deleted record is undone by appending it again, so it comes back at the
						// end, and the record that took its place keeps that place.
						place = PlaceOf(places, recordNo);
						table.AppendRecord(recordBuffer, longFieldInfo);
						places[table.RecordCount] = place;
						places[recordNo] = table.RecordCount;
						break;
					default:
						throw new TurboDBException("Redo log contains invalid modification type");
				}
			}
			transaction.EndTransaction();
			MainCatalog.CommitChanges();
            // release all client read and write locks.
            lockClient.ReleaseAllLocks();
		}


		private static int PlaceOf(Dictionary<int, int> places, int recordNo) {
			int place;
			return places.TryGetValue(recordNo, out place) ? place : recordNo;
		}


		#endregion
		//---------------------------------------------------------------------------------------------------
		#region Helper Methods

		internal void RegisterCommand(Command command) {
			commands.Add(command);
		}


		internal void UnregisterCommand(Command command) {
			commands.Remove(command);
		}

        #endregion


        #region Privates and Constants

        protected PageManager PageManager {
            get { return Database.TheDatabase.PageManager; }
        }


        private void AssertOpen() {
            if (mainCatalog == null)
                throw new TurboDBException("Database has been closed");
        }


        private void DebugFlush() {
            MainCatalog.CommitChanges();
        }


        private string CalcRedoLogFileName() {
            StorageDir dir = mainCatalog.Tablespace.GetStorageDir("");
            // For "data.tdbd" the redo log is "data.tdbr" next to it.
            return Path.ChangeExtension(dir.Tablespace.FileName, ".tdbr");
        }


        private void EnsureTempTablespaceAvailable() {
            if (MainCatalog.TempTablespace == null) {
                string tempDir;
                if (String.IsNullOrEmpty(temporaryDirectory))
                    tempDir = Path.GetTempPath() + @"fenviria" + Path.DirectorySeparatorChar + @"TurboDB";
                else
                    tempDir = temporaryDirectory;
                // A file in the way of the temporary directory is deleted so the directory can be
                // created with that name.
                if (File.Exists(tempDir))
                    File.Delete(tempDir);
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);
                // Open legacy temporary Tablespace
                Database.TheDatabase.EnsureCatalogTempTablespace(MainCatalog, tempDir);
            }
        }


        /// <summary>
        /// Used when the session opens the database itself during compress and repair.
        /// </summary>
        private const int DefaultCacheSize = 40;
        private const int DefaultTimeout = 10;
        private const int changesPerFlush = 10000;

        private Catalog mainCatalog;
        private string password;
        private string temporaryDirectory;
        private CultureInfo cultureInfo;
        private ILockClient lockClient;
        private List<Command> commands = new List<Command>(50);
        private int changeCount;
        Transaction transaction;

        #endregion
    }
}
