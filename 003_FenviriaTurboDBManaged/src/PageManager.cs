/*
 * Tracks open tablespaces by file name and opens them with retries on IOException until a timeout
 * passes. It creates, closes, erases and compresses tablespace files; compression copies every
 * storage into a freshly created file. Storage calls reduce the storage name to its file-name part
 * and forward it to the open Tablespace. File operations go either to System.IO or to isolated
 * storage, depending on whether isolatedStorage is null; the constructor sets it to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;

namespace Fenviria.TurboDBManaged {
    #region TS32[Obfuscation("all")] TB[Obfuscation]
    internal class PageManager {
        /// <summary>
        /// Null selects the System.IO branch in every file helper below; otherwise the isolated
        /// storage store is used.
        /// </summary>
        IsolatedStorageFile isolatedStorage;
        Dictionary<string, Tablespace> tablespaces;
        /// <summary>
        /// Used only to vary the short wait between open retries.
        /// </summary>
        Random random;

        public PageManager(){
            this.isolatedStorage = null;
            tablespaces = new Dictionary<string,Tablespace>(); 
            this.random = new Random();
        }


        #region TS32[Obfuscation("")]
        #region static ChecksActive
        /// <summary>
        /// Static and shared by all instances; Tablespace.Cut reads it to decide whether cutting a
        /// still-locked tile throws.
        /// </summary>
        static bool checksActive=true;
        public static bool ChecksActive {get {return checksActive;} set{checksActive = value;}}
        #endregion //static ChecksActive
        #endregion //TS32[Obfuscation("")]

        #region Tablespace management

        /// <summary>
        /// FileMode.CreateNew makes this fail if the file already exists. The new tablespace is
        /// written and closed but not registered; OpenTablespace must follow before it can be used.
        /// </summary>
        public void CreateTablespace(string fileName) {
            FileStream stream = CreateFileStream(fileName, FileMode.CreateNew, FileAccess.Write);
            Tablespace.CreateNew(Tablespace.defaultTileSize, stream);
            stream.Close();
        }

        /// <summary>
        /// A name that is already open is left as is, so a second open is a no-op rather than an
        /// error.
        /// </summary>
        public void OpenTablespace(string fileName, bool inMemory, int memoryLimitKB, int timeOut) {
            string tablespaceName = ExtractTablespaceName(fileName);
            if(!tablespaces.ContainsKey(tablespaceName)) {
                if(!FileExists(fileName))
                    throw new IOException(string.Format("The file '{0}' does not exist.", fileName));

                // Try to open the file. Repeat until timeout occurred
                DateTime timeOutTime = DateTime.UtcNow.AddSeconds(timeOut);
                int ti;
                while(true) {
                    try {
                        FileStream stream = CreateFileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
                        // A non-positive limit becomes 40000 KB, which Tablespace turns into 40000
                        // * 1024 = 40,960,000 bytes.
                        if(memoryLimitKB <= 0)
                            memoryLimitKB = 40000;
                        tablespaces.Add(tablespaceName, new Tablespace(fileName, stream, memoryLimitKB, false));
                        break;
                    }
                    // Is the timeout time reached?
                    catch(IOException) {
                        // Only IOException is retried, for example when another holder has the
                        // file open with FileShare.None; header errors from the Tablespace
                        // constructor are not retried.
                        if(DateTime.UtcNow >= timeOutTime)
                            throw;
                        // wait random time
                        ti = 1 + random.Next(10);
                        Thread.Sleep(ti);
                    }
                }
            }
        }

        /// <summary>
        /// An unknown name is ignored.
        /// </summary>
        internal void CloseTablespace(string tablespaceName) {
            Tablespace tablespace;
            if(tablespaces.TryGetValue(tablespaceName, out tablespace)) {
                tablespace.Close();
                tablespaces.Remove(tablespaceName);
            }
        }

        internal void CloseAndEraseTablespace(string tablespaceName) {
            // The file name is read before closing because CloseTablespace removes the entry;
            // GetTablespace throws if the name is not open.
            string fileName = GetTablespace(tablespaceName).FileName;
            CloseTablespace(tablespaceName);
            DeleteFile(fileName);
        }

        /// <summary>
        /// The tablespace must not be open. The file is renamed to a .bak backup and reopened, and
        /// a new empty file is created under the original name. Each storage is then copied tile by
        /// tile. errors receives one message per storage that fails to copy.
        /// </summary>
        internal void CompressTablespace(string fileName, List<string> errors) {
            string tablespaceName = ExtractTablespaceName(fileName);
            if(tablespaces.ContainsKey(tablespaceName))
                throw new TurboDBException("Tablespace '{0}'cannot be compressed because it is still in use.", null, tablespaceName);
            string tempFileName = fileName + ".bak";
            // Only errors added by this call decide whether the backup is deleted below.
            int errorCount = errors.Count;

            try {
                MoveFile(fileName, tempFileName);
            }
            catch(Exception e) {
                // If the rename fails, no file has been changed yet.
                throw new TurboDBException("Cannot create backup copy '{0}'.", e, tempFileName);
            }

            // transfer data in chunks of 1 Tile from the original file
            // to a new compact file
            string oldFile = tempFileName;
            string newFile = fileName;

            FileStream fStreamOld = CreateFileStream(oldFile, FileMode.Open, FileAccess.ReadWrite);
            // A 40 KB limit is 40 * 1024 = 40960 bytes, five default tiles, so the copy uses only
            // a small cache.
            Tablespace tsOld = new Tablespace(oldFile, fStreamOld, 40, false);

            CreateTablespace(newFile);
            FileStream fStreamNew = CreateFileStream(newFile, FileMode.Open, FileAccess.ReadWrite);
            Tablespace tsNew = new Tablespace(newFile, fStreamNew, 40, false);

            DirectoryEntry dirEntry;
            for(int i = 0; i < tsOld.RootDirectory.EntryCount; i++) {
                tsOld.RootDirectory.GetEntry(i, out dirEntry);
                // Skips entries with an empty name and entries whose chain starts at tile 0
                // (master) or tile 1 (root directory).
                if(dirEntry.name.Length > 0 && dirEntry.firstTileNo > 1) {
                    // Page size 0 makes Tablespace use its tile size for the new storage.
                    tsNew.CreateStorage(dirEntry.name, 0);
                    Storage oldStorage = tsOld.GetStorage(dirEntry.name, null);
                    Storage newStorage = tsNew.GetStorage(dirEntry.name, null);
                    PageSite pageSiteOld = new PageSite(oldStorage);
                    PageSite pageSiteNew = new PageSite(newStorage);
                    try {
                        // Page count is the size rounded up to whole tiles: a size of 20000 on
                        // 8192-byte tiles gives 19999 / 8192 + 1 = 3 pages.
                        for(int j = 0; j < (dirEntry.size - 1) / tsOld.TileSize + 1; j++) {
                            pageSiteOld.LoadPage(j);
                            pageSiteNew.InitPage(j);
                            // copy page from old to new one (new one sorted sequentially)
                            pageSiteNew.SetBytes(0, pageSiteOld.Data, 0, tsOld.TileSize);
                        }
                        // Commit gives the new tiles their file positions in page order, so the
                        // copied storage is laid out contiguously where free space allows.
                        newStorage.CommitChanges();
                    }
                    catch(Exception e) {
                        // One failing storage is recorded and its pending tiles are discarded; the
                        // loop carries on with the next entry.
                        errors.Add(string.Format("{0}: {1}", dirEntry.name, e.Message));
                        pageSiteNew.UnloadPage();
                        newStorage.DiscardChanges();
                    }
                    // Page sites and storages are disposed after every entry, whether or not the
                    // copy succeeded.
                    pageSiteNew.Dispose();
                    pageSiteOld.Dispose();
                    newStorage.Dispose();
                    oldStorage.Dispose();
                }
            }

            tsNew.Close();
            tsOld.Close();
            // Delete old file unless a storage failed to copy
            if(errors.Count == errorCount)
                DeleteFile(tempFileName);
        }

        #endregion

        internal bool IsCacheSizeReached(string tablespaceName) {
            return GetTablespace(tablespaceName).IsCacheSizeReached;
        }

        #region TS32[Obfuscation("")]
        #region GetFullPath
        /// <summary>
        /// With isolated storage, the location is returned unchanged.
        /// </summary>
        internal string GetFullPath(string location)
        {
            string fullPath;

            if(isolatedStorage==null)
                fullPath = Path.GetFullPath(location);
            else
                fullPath = location;    //no directories in Mobile

            return fullPath;
        }
        #endregion //GetFullPath
        #endregion //TS32[Obfuscation("")]

        internal Storage GetStorage(string tablespaceName, string storageName, Encryption encryption) {
            // Path.GetFileName keeps only the last path segment, so "data\\orders.dat" becomes
            // "orders.dat". The result is null when the tablespace has no such storage.
            return GetTablespace(tablespaceName).GetStorage(Path.GetFileName(storageName), encryption);
        }

        public void CreateStorage(string tablespaceName, string storageName, string key, int pageSize) {
            GetTablespace(tablespaceName).CreateStorage(Path.GetFileName(storageName), pageSize);
        }


        internal void DeleteStorage(string tablespaceName, string storageName) {
            GetTablespace(tablespaceName).DeleteStorage(Path.GetFileName(storageName));
        }

        /// <summary>
        /// Throws StorageCannotCreateException for any name not open, even for plain lookups.
        /// </summary>
        internal Tablespace GetTablespace(string tablespaceName) {
            Tablespace tablespace;
            tablespaces.TryGetValue(tablespaceName, out tablespace);
            if(tablespace == null)
                throw new StorageCannotCreateException(string.Format("Tablespace '{0}' does not exist", tablespaceName));
            return tablespace;
        }

        #region TS32[Obfuscation("")]
        #region FileExists
        protected bool FileExists(string fileName)
        {
            if(isolatedStorage==null)
                return System.IO.File.Exists(fileName);
            else
                return (isolatedStorage.GetFileNames(fileName) != null && isolatedStorage.GetFileNames(fileName).Length > 0);
        }
        #endregion //FileExists
        #region DeleteFile
        protected void DeleteFile(string fileName)
        {
            if(isolatedStorage==null)
                System.IO.File.Delete(fileName);
            if(isolatedStorage!=null)
                isolatedStorage.DeleteFile(fileName);
        }
        #endregion //DeleteFile
        #region MoveFile
        /// <summary>
        /// Throws under isolated storage, which makes CompressTablespace unavailable there.
        /// </summary>
        protected void MoveFile(string sourceFileName, string destFileName)
        {
            if(this.isolatedStorage==null)
                System.IO.File.Move(sourceFileName, destFileName);
            else 
                throw new TurboDBStorageException("MoveFile not available in this framework.", null, new object[0]);
        }
        #endregion //MoveFile
        #region CreateFileStream
        protected FileStream CreateFileStream(string fileName, FileMode mode, FileAccess access)
        {
            FileStream fileStream = null;

            if(isolatedStorage==null)
                fileStream = new FileStream(fileName, mode, access, FileShare.None, 100000, false);
            else
                fileStream = new IsolatedStorageFileStream(fileName, mode, access, this.isolatedStorage);

            return fileStream;
        }
        #endregion //CreateFileStream
        #endregion //TS32[Obfuscation("")]

        #region Helper Functions

        /// <summary>
        /// Returns its input unchanged, so tablespaces are keyed by the exact string passed; two
        /// spellings of one path are two different keys.
        /// </summary>
        string ExtractTablespaceName(string fileName) {
            return fileName;
        }

        #endregion
    }
    #endregion
}
