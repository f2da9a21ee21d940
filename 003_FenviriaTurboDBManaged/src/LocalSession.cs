using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Globalization;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Connection to a local database catalog with its transaction and its commands
	/// </summary>
	internal class LocalSession : ISessionServices
	{
		private Catalog					mainCatalog;
		private string					password;
		private string					temporaryDirectory;
		private CultureInfo				cultureInfo;
		private ILockClient				lockClient;
		private int						changeCount;
		private Transaction				transaction;
		private List<Command>			commands = new List<Command>(50);

		#region Construction

		internal LocalSession()
		{	
		}
		#endregion

		#region Properties

		/// <summary>
		/// File name of the main catalog
		/// </summary>
		internal string Location
		{
			get { return this.MainCatalog.Tablespace.FileName; }
		}

		internal string Password
		{
			get { return this.password; }
		}

		internal Catalog MainCatalog
		{
			get { return this.mainCatalog; }
		}

		internal string TemporaryDirectory
		{
			get { return this.temporaryDirectory; }
			set { this.temporaryDirectory = value; }
		}

		public CultureInfo CultureInfo
		{
			get { return this.cultureInfo; }
		}

		internal ILockClient LockClient
		{
			get { return this.lockClient; }
		}

		/// <summary>
		/// The running transaction or null if there is none
		/// </summary>
		internal Transaction CurrentTransaction
		{
			get
			{
				// A transaction object that has ended stays allocated for reuse, but it is
				// reported as null here.
				if (this.transaction == null)
					return null;
				if (this.transaction.State == TransactionState.Running)
					return this.transaction;
				return null;
			}
		}

		/// <summary>
		/// Opens the database catalog
		/// </summary>
		/// <param name="location">Path + name of the database catalog</param>
		/// <param name="password">Password of the database catalog</param>
		/// <param name="cacheSizeMB">Max in-memory cache size</param>
		/// <param name="timeout">Generic timeout</param>
		internal void Open(string location, string password, int cacheSizeMB, int timeout)
		{
            this.cultureInfo = CultureInfo.CurrentCulture;

            string catalogName = Database.TheDatabase.GetCatalogName(location);
            this.mainCatalog = Database.TheDatabase.OpenCatalog(catalogName, password, false, cacheSizeMB, timeout);

			this.lockClient = Database.TheDatabase.LockManager.CreateClient();
            
            this.password = password;
		}

		internal void Finish()
		{
			if (!IsOpen())
				return;

			// A running transaction is rolled back before its log stream is closed. The redo log
			// file is then deleted, so it does not outlive the session.
			if (this.transaction != null)
			{
				if (this.transaction.State == TransactionState.Running)
					RollbackTransaction();
				this.transaction.Dispose();
				this.transaction = null;
				System.IO.File.Delete(CalcRedoLogFileName());
			}

            // Close all commands
			while (this.commands.Count > 0)
				this.commands[this.commands.Count - 1].Dispose();

            // Pending catalog changes are written out even when the session is only parked in the
            // connection pool.
            this.MainCatalog.CommitChanges();
		}

		/// <summary>
		/// Disconnect from Database Catalog
		/// </summary>
		internal void Close()
		{
			if (!IsOpen())
				return;

            Finish();

            // Release main catalog
            Database.TheDatabase.CloseCatalog(mainCatalog.Name);
            this.mainCatalog = null;
        }

        internal bool IsOpen()
        {
            return (mainCatalog != null);
        }
		#endregion

		#region Create Catalog
		/// <summary>
		/// Create new database catalog
		/// </summary>
		/// <param name="location"></param>
		/// <param name="encryptionAlgorithm"></param>
		/// <param name="password"></param>
		internal void CreateDatabase(string location, EncryptionAlgorithm encryptionAlgorithm, string password)
		{
			// A path without an extension gets ".tdbd".
			if (Path.GetExtension(location) == string.Empty)
				location = Path.ChangeExtension(location, ".tdbd");
			
			Database.TheDatabase.CreateCatalog(location, encryptionAlgorithm, password);
		}
        #endregion

		#region Other stuff
		/// <summary>
		/// System tables are updated before Close, because the file must be released before the
		/// tablespace can be compressed. The session is then reopened with a 40 MB cache and a
		/// timeout of 10.
		/// </summary>
		internal void CompressDatabase()
		{
			// Update system tables using the current (dirty) catalogs
			this.MainCatalog.UpdateTableSystemTables();

            // Compress and move catalog table space
            string oldLocation = this.Location;
            this.Close();
            List<string> locations = new List<string>();

            this.PageManager.CompressTablespace(oldLocation, locations);

            this.Open(oldLocation, password, 40, 10);
		}


		internal void RepairDatabase(RepairOptions options)
		{
			// Repair builds "<name>_new" next to the database, renames the original to
			// "<name>_old", then moves "_new" into place. An existing "_old" is deleted only with
			// ErasePreviousBackup; otherwise repair stops.
			string dbFileName = ((Catalog)this.MainCatalog).Tablespace.FileName;

			// Rename old database file
			string oldDatabaseFileName = Path.Combine(Path.GetDirectoryName(dbFileName), Path.GetFileNameWithoutExtension(dbFileName) + "_old" + Path.GetExtension(dbFileName));
			if (File.Exists(oldDatabaseFileName))
			{
				if ((options & RepairOptions.ErasePreviousBackup) == RepairOptions.ErasePreviousBackup)
				{
					try
					{
						File.Delete(oldDatabaseFileName);
					}
					catch (UnauthorizedAccessException unauthorizedException)
					{
						throw new TurboDBException("Cannot delete old repair backup file '{0}'. Make sure you have the required permissions.", unauthorizedException, oldDatabaseFileName);
					}
					catch (IOException iOException)
					{
						throw new TurboDBException("Cannot delete old repair backup file '{0}'. Make sure you have the required permissions.", iOException, oldDatabaseFileName);
					}
				}
				else
					throw new TurboDBException("Repair backup file '{0}' already exists. Delete the file or execute repair with the delete option.", null, oldDatabaseFileName);
			}

			string newDatabaseFileName = Path.Combine(Path.GetDirectoryName(dbFileName), Path.GetFileNameWithoutExtension(dbFileName) + "_new" + Path.GetExtension(dbFileName));
			if (File.Exists(newDatabaseFileName))
				File.Delete(newDatabaseFileName);

			// Backup current password
			string prevCatalogPassword = this.MainCatalog.Password;

			// Create 'new' database
			Database.TheDatabase.CreateCatalog(newDatabaseFileName, ((Catalog)this.MainCatalog).EncryptionAlgorithm, ((Catalog)this.MainCatalog).Password);
			// The new catalog is opened with the same password that was used to create it.
			Catalog newCatalog = (Catalog)Database.TheDatabase.OpenCatalog(newDatabaseFileName, this.mainCatalog.Password, false, 40, 10);

			// Copy the tables of old catalog ('this') into 'new' catalog (i.e. repair)
			try
			{
				newCatalog.CopyTables((Catalog)this.MainCatalog, options);
			}
			catch (Exception)
			{
				File.Delete(newDatabaseFileName);
				throw;
			}
			finally
			{
				Database.TheDatabase.CloseCatalog(newCatalog.Name);
				Thread.Sleep(1000);
			}

			// Release active session
			this.Close();

			// Rename old database
			try
			{
				// If moving "_new" into place fails, the original name is restored before the
				// error propagates. The finally block then reopens whichever file now holds the
				// original name.
				File.Move(dbFileName, oldDatabaseFileName);

				// Move 'new' database to old database location
				//	this catches exception when moving fails (e.g. fails because of different disk partition or existing file
				try
				{
					File.Move(newDatabaseFileName, dbFileName);
				}
				//	inside exception when moving failed; try to return back to old database name
				catch (Exception)
				{
					File.Move(oldDatabaseFileName, dbFileName);
					File.Delete(newDatabaseFileName);
					throw;
				}
			}
			catch (IOException ioExc)
			{
				File.Delete(newDatabaseFileName);
				throw new TurboDBException("Could not rename original database to '{0}'. Repair cancelled. Check whether you have the required permission.", ioExc, oldDatabaseFileName);
			}
			finally
			{
				// Reopen database
				this.Open(dbFileName, prevCatalogPassword, 40, 10);
			}
		}
		#endregion

		#region Table Management

		/// <summary>
		/// Close the specified base table
		/// </summary>
		/// <param name="table"></param>
		internal void CloseBaseTable(BaseTable table)
		{
			this.MainCatalog.CloseBaseTable(table);
		}

		#endregion

		#region Table Manipulation

		internal void CreateBaseTable(
			string					tableName, 
			short					tableLevel, 
			EncryptionAlgorithm		encryptionAlgorithm, 
			string	password, 
			ColumnDefinitionList	columnDefinitions, 
			KeyDefinitionList		keyDefinitions, 
			List<CheckConstraint>	constraints, 
			List<ForeignKey>		foreignKeys)
		{
			// Create new table
            this.mainCatalog.CreateBaseTable(
				tableName, 
				tableLevel, 
				encryptionAlgorithm, 
				password, 
				columnDefinitions, 
				keyDefinitions, 
				constraints, 
				foreignKeys);
		}


		/// <summary>
		/// Creates a temporary base table with the specified columns
		/// and returns a reference to the newly created table.
		/// </summary>
		/// <param name="baseName">Base name of the temporary object</param>
		/// <param name="columnDefinitions">Column definitions for table to create</param>
		internal BaseTable CreateAndOpenTemporaryTable(string baseName, ColumnDefinitionList columnDefinitions)
		{
			EnsureTempTablespaceAvailable();

			BaseTable table = this.MainCatalog.CreateTemporaryTable(
				this, 
				baseName, 
				5, 
				EncryptionAlgorithm.Default, 
				null, 
				columnDefinitions, 
				null, 
				null, 
				null);

			return table;
		}


		/// <summary>
		/// Erase specified base table
		/// </summary>
		/// <param name="table"></param>
		internal void EraseBaseTable(BaseTable table)
		{
			this.MainCatalog.EraseBaseTable(table);
		}

		/// <summary>
		/// Get a table by name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		internal Table GetTable(string name)
		{
			return (Table)this.mainCatalog.GetTable(name, false);
		}
		#endregion

		#region User-Defined Routines
		/// <summary>
		/// Try to find user-supplied routines given the routine name and parameter types
		/// </summary>
		internal RoutineInfo FindUserRoutine(string name, IEnumerable<TurboDBType> parameterTypes)
		{
			RoutineInfo ri = this.MainCatalog.UserRoutines.FindRoutine(name, parameterTypes);
			return ri;
		}

		#endregion

		#region Transactions
		internal void MayCommitChanges()
		{
            // Changes are flushed to disk when the page cache is full or after 10000 calls, and
            // the counter restarts at zero.
            if (this.PageManager.IsCacheSizeReached(this.MainCatalog.Name) || changeCount >= 10000)
            {
                this.MainCatalog.CommitChanges();
				changeCount = 0;
			}
			else
				++changeCount;
		}

		/// <summary>
		/// Start new transaction.
		/// </summary>
		/// <returns></returns>
		internal void BeginTransaction()
		{
			// One Transaction object and one redo log file are kept per session and reused for
			// later transactions. Only a non-Inactive state is rejected.
			if (this.transaction == null)
			{
				this.transaction = new Transaction(File.Open(CalcRedoLogFileName(), FileMode.OpenOrCreate));
				this.MainCatalog.SetModificationLog(this.transaction);
			}
			else if (this.transaction.State != TransactionState.Inactive)
				throw new InvalidOperationException("There is already a transaction running.");

			this.transaction.StartTransaction();
		}

		internal void CommitTransaction()
		{
			if (this.transaction == null || this.transaction.State != TransactionState.Running)
				throw new InvalidOperationException("No transaction running");

			// The log is cleared before the catalog is committed.
			this.transaction.EndTransaction();
            this.MainCatalog.CommitChanges();
			lockClient.ReleaseAllLocks();
		}

		internal void RollbackTransaction()
		{
			if (this.transaction == null || this.transaction.State != TransactionState.Running)
				throw new InvalidOperationException("No transaction running");

			// Modifications are undone from newest to oldest. An append is undone by deleting the
			// record, a replace by writing back the previous image, and a delete by appending the
			// logged record again.
			this.transaction.StartRollback();

            int recordNo;
            string tableName;
            // The buffers are sized to the largest possible record and column count, because
            // ReadRecord and ReadLongValues fill them without resizing.
            byte[] record = new byte[BaseTable.MaxRecordSize];
			byte[] newRecord = new byte[BaseTable.MaxRecordSize];
			RecordBlob[] blobs = new RecordBlob[BaseTable.MaxColumnCount];

			byte modType;
			modType = this.transaction.GetNextModification(out tableName);
			while (modType > 0)
			{
                Table table = this.GetTable(tableName);
				switch (modType)
				{
                    case 1:
                        this.transaction.GetAppendInfo(out recordNo, null, null);
                        table.ReadDeleteRecord(recordNo, record);
                        break;
                    case 2:
                        this.transaction.GetReplaceInfo(out recordNo, record, blobs, null, null);
                        table.ReadReplaceRecord(recordNo, newRecord, record, blobs);
                        break;
                    case 3:
                        this.transaction.GetDeleteInfo(out recordNo, record, blobs);
                        table.AppendRecord(record, blobs);
                        break;
                    default:
                        throw new TurboDBException("Redo log contains invalid modification type");
				}

				modType = this.transaction.GetNextModification(out tableName);
			}

			this.transaction.EndTransaction();

            this.MainCatalog.CommitChanges();
			lockClient.ReleaseAllLocks();
		}
		#endregion

		/// <summary>
		/// Register a command with this connection
		/// </summary>
		/// <param name="command"></param>
		internal void RegisterCommand(Command command)
		{
			this.commands.Add(command);
		}

		/// <summary>
		/// Unregister a command from this connection
		/// </summary>
		/// <param name="command"></param>
		internal void UnregisterCommand(Command command)
		{
			this.commands.Remove(command);
		}

        protected PageManager PageManager
        {
            get { return Database.TheDatabase.PageManager; }
        }

        private void AssertOpen()
		{
            if (this.mainCatalog == null)
				throw new TurboDBException("Database has been closed");
		}

		private void DebugFlush()
		{
            this.MainCatalog.CommitChanges();
		}


		private string CalcRedoLogFileName()
		{
			StorageDir catalog = this.mainCatalog.Tablespace.GetStorageDir("");
			// The redo log sits next to the tablespace file with the extension ".tdbr".
			return Path.ChangeExtension(catalog.Tablespace.FileName, ".tdbr");
		}

        private void EnsureTempTablespaceAvailable()
        {
            if (this.MainCatalog.TempTablespace == null)
            {
                string tempTablespaceLocation;
                if (string.IsNullOrEmpty(temporaryDirectory))
                {
                    // Without a configured directory, a "fenviria/TurboDB" folder under the user
                    // temp path is used. A file with that name is deleted so that the directory
                    // can be created.
                    tempTablespaceLocation = Path.GetTempPath() + "fenviria" + Path.DirectorySeparatorChar + "TurboDB";
                }
                else
                    tempTablespaceLocation = this.temporaryDirectory;

                 // If a file with the same name already exists, delete it.
                 if (File.Exists(tempTablespaceLocation))
                     File.Delete(tempTablespaceLocation);

                 // Make sure the temp directory exists.
                 if (!Directory.Exists(tempTablespaceLocation))
                     Directory.CreateDirectory(tempTablespaceLocation);

                Database.TheDatabase.EnsureCatalogTempTablespace(this.MainCatalog, tempTablespaceLocation);
            }
        }
	}
}
