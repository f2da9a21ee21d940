using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class Database
	{
		/// <summary>
		/// The single instance is built before the exit handler is registered; a SecurityException
		/// from registration is swallowed so the type still initialises where that is not
		/// permitted.
		/// </summary>
		static Database() {
            database = new Database();
			try {
                database.RegisterExitHandler();
            }
            catch (SecurityException) { }
        }


		public const short currentTableLevel = 5;
		public const string DefaultDatabaseExtension = ".tdbd";
        public const string DefaultTableExtension = ".dat";
		// System table names
		public const string userTablesTableName = "sys_UserTables";
		public const string userColumnsTableName = "sys_UserColumns";
		public const string userIndexesTableName = "sys_UserIndexes";
		public const string userIndexColumnsTableName = "sys_UserIndexColumns";
		public const string userRoutinesTableName = "sys_UserRoutines";
		public const string userTableConstraintsTableName = "sys_UserTableConstraints";
		public const string userKeyColumnsTableName = "sys_UserKeyColumns";
		public const string userCheckConstraintsTableName = "sys_UserCheckConstraints";
		public const string userReferentialConstraintsTableName = "sys_UserReferentialConstraints";


		public static Database TheDatabase
		{
			get { return database; }
		}


		public static bool IsSystemTableName(string tableName) {
			return tableName.IsTdbIdentifierEqual(userTablesTableName)
				|| tableName.IsTdbIdentifierEqual(userColumnsTableName)
				|| tableName.IsTdbIdentifierEqual(userRoutinesTableName)
				|| tableName.IsTdbIdentifierEqual(userIndexesTableName)
				|| tableName.IsTdbIdentifierEqual(userIndexColumnsTableName)
				|| tableName.IsTdbIdentifierEqual(userTableConstraintsTableName)
				|| tableName.IsTdbIdentifierEqual(userKeyColumnsTableName)
				|| tableName.IsTdbIdentifierEqual(userCheckConstraintsTableName)
				|| tableName.IsTdbIdentifierEqual(userReferentialConstraintsTableName);
        }


		public PageManager PageManager
		{
            get { return pageManager; }
        }


        public LockManager LockManager
		{
            get { return lockManager; }
        }


		public string GetCatalogName(string location)
		{
			return this.pageManager.GetFullPath(location);
		}


		/// <remarks>
		/// <para>Creates a new catalog with the given file name. Promptly opens the
		/// catalog and initializes the catalog's internal data structures.</para>
		/// <para>On successful execution CreateCatalog leaves the new catalog in opened state.
		/// With the first reference created. If the catalog is not needed any further you 
		/// must close it to decrement the reference count and dispose the catalog. Otherwise
		/// the catalog remains in an unnecessary opened state until the process closes the
		/// catalog or terminates.</para>
		/// </remarks>
		public void CreateCatalog(string fileName, Utilities.EncryptionAlgorithm encryptionAlgorithm, string password) 
		{
			// Creating, opening and closing happen under one lock, so no other session can attach
			// to the file between its creation and its initialisation.
			lock(catalogs)
			{
				if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
					fileName = Path.ChangeExtension(fileName, DefaultDatabaseExtension);
				pageManager.CreateTablespace(fileName);
				// Open catalog in a way the connection can be closed completely and
				// the resulting catalog instance can be disposed. Preconditions are that
				// the catalog's table 'sys_UserTables' must be present and must be areadyOpened
				// to allow closing the catalog without losing the sys_UserTables table..
                Catalog catalog = this.OpenCatalog(fileName, null, false, 10, 10);
                try
				{
					// .. then modify the catalog (sys_UserTables and others) ..
					catalog.Create(encryptionAlgorithm, password);
				}
				finally
				{
					// Close the catalog..
					this.CloseCatalog(fileName);
				}
			}
		}


		/// <summary>
		/// Tries to open a catalog with the given file name.
		/// <para>If another session's already opened a catalog with the given Name a new reference
		/// to this catalog is added an returned. Otherwise the tablespace is opened and
		/// a new catalog object is intitialized and then returned.</para>
		/// </summary>
		/// <param name="catalogName"></param>
		/// <returns>the opened catalog</returns>
		public Catalog OpenCatalog(string catalogName, string password, bool inMemory, int cacheSizeMB, int timeOut) {
			lock (catalogs) 
            {
				// A name with no extension gets ".tdbd", so "orders" and "orders.tdbd" resolve to
				// the same catalog entry.
				if (string.IsNullOrEmpty(Path.GetExtension(catalogName)))
					catalogName = Path.ChangeExtension(catalogName, DefaultDatabaseExtension);
                Catalog catalog = this.FindCatalog(catalogName);
				if (null == catalog)
				{
					// Open the tablespace
					pageManager.OpenTablespace(catalogName, inMemory, cacheSizeMB * 1024/* convert MB to 1024 byte */, timeOut);
                    try
					{
						// Open the catalog and read the system table sys_UserTables
						catalog = new Catalog(this.pageManager.GetTablespace(catalogName));
						// The catalog is listed before Open so that the failure path below can
						// remove it again; on failure the tablespace is also closed and the
						// exception is rethrown.
						catalogs.Add(catalog);
						catalog.Open(password, timeOut);
						catalog.AddRef();
						// Open all tables
						catalog.OpenAllTables();
						Log.LogTrace("Catalog '{0}' initially opened", catalogName);
					}
                    catch (Exception)
					{
						if (catalog != null)
							catalog.Close();
						pageManager.CloseTablespace(catalogName);
						catalogs.Remove(catalog);
						throw;
					}
				}
				else
				{
					// Every later opener must give a password the open catalog accepts; only after
					// that check is the reference count raised.
					if (!catalog.IsPasswordCorrect(password))
						throw new TurboDBSecurityException(string.Format("Password ist not correct for database '{0}'.", catalogName), null);
					int referenceCount = catalog.AddRef();
					Log.LogTrace("Catalog '{0}' attached. Reference count = {1}", catalogName, referenceCount);
				}
                return catalog;
			}
		}


		public void CloseCatalog(string catalogName) {
			lock (catalogs) {
				this.DoCloseCatalog(catalogName, false);
			}
		}


		public void CloseAndEraseCatalog(String catalogName) {
			lock (catalogs) {
				this.DoCloseCatalog(catalogName, true);
			}
		}
		 

		/// <summary>
		/// Ensures that the catalog has its temp tablespace opened.
		///
		/// If there is no tablespace assigned to the catalog this function creates
		/// a new tablespace file and initializes the catalog with it.
		///
		/// This new file will be deleted when the last Ref to this catalog is released.
		/// </summary>
		public void EnsureCatalogTempTablespace(Catalog catalog, string tempDirectory) {
			// The check and the creation run under the catalogs lock, so two sessions cannot both
			// create a temp tablespace for the same catalog.
			lock (catalogs) {
				if (catalog.TempTablespace == null) {
					// An arbitrary name for the Temp tablespace file in the temp directory
					string name = Path.GetFileNameWithoutExtension(catalog.Name) + "!Temp";
					// Make a unique tablespace name
					Random random = new Random();
					string tempFileName;
					// A random suffix between 0 and 99999 is drawn until no file by that name
					// exists, for example "Orders!Temp4711.tdbd".
					do {
						tempFileName = tempDirectory + Path.DirectorySeparatorChar + name + random.Next(100000).ToString() + DefaultDatabaseExtension;
                    } while (File.Exists(tempFileName));

					// Create a new tablespace file
					pageManager.CreateTablespace(tempFileName);

					// Open it
					bool inMemory = true;
					int timeout = 10;
					// The temp tablespace always lives in memory with 40960 units of cache, which
					// is 40 MB with the same 1024 scaling as OpenCatalog.
					pageManager.OpenTablespace(tempFileName, inMemory, 40960 /* = 40MB */, timeout);

					// Return opened Tablespace object and add it to the observer list
					catalog.SetTempTablespace(pageManager.GetTablespace(tempFileName));
				}
			}
		}


		private Database() {
            catalogs = new Collection<Catalog>();
            pageManager = new PageManager();
            lockManager = new LockManager();
        }

		
		private void Close() {
		}


        /// <summary>
        /// Names are matched with IsTdbIdentifierEqual, the same comparison IsSystemTableName uses;
        /// the first match wins and null means the catalog is not open.
        /// </summary>
        private Catalog FindCatalog(string catalogName)
        {
            Catalog result = null;
            foreach (Catalog cat in catalogs)
            {
                if (cat.Name.IsTdbIdentifierEqual(catalogName))
                {
                    result = cat;
                    break;
                }
            }
            return result;
        }


		/// <summary>
		/// Callers hold the catalogs lock. A name that is not open throws instead of being ignored.
		/// </summary>
		private void DoCloseCatalog(string catalogName, bool erase) {
			// Search for catalog to be closed in the list of opened catalogs
			Catalog catalog = FindCatalog(catalogName);
			if (catalog != null) {
				// Catalog is opened: decrement reference count
				int referenceCount = catalog.Release();
				Log.LogTrace("Catalog '{0}' detached. Reference count = {1}", catalogName, referenceCount);
				// A count of 1 means only the master session's reference is left, so its session,
				// temp tablespace and main tablespace are released here. A count of 0 then
				// disposes the catalog and removes it from the list.
				switch (referenceCount) {
				case 0:
					// Close the catalog
					catalog.Close();
					catalogs.Remove(catalog);
					Log.LogTrace("Catalog '{0}' finally closed", catalogName);
					break;
				case 1:
					// Close the master session and the catalog's tablespace
					catalog.MasterSession.Close();
					// Close the Temp tablespace too
					if (catalog.TempTablespace != null) {
						pageManager.CloseAndEraseTablespace(catalog.TempTablespace.FileName);
                    }
					// Erasing affects only the main tablespace; the temp tablespace is always
					// erased.
					if (erase)
						pageManager.CloseAndEraseTablespace(catalog.Tablespace.FileName);
					else
						pageManager.CloseTablespace(catalog.Tablespace.FileName);
					break;
				default:
					break;
				}
			} else {
				throw new TurboDBException("Catalog '{0}' not found", null, catalogName);
			}
		}


		#region Process exit handling

		/// <summary>
		/// Necessary for static constructor.
		/// </summary>
		private void RegisterExitHandler() {
        }
		
		
		private void CurrentDomain_ProcessExit(object sender, EventArgs e) {
            this.Close();
        }

		#endregion

		private static Database database;
		private Collection<Catalog> catalogs;
        private PageManager pageManager;
		private LockManager lockManager;
    }
}
