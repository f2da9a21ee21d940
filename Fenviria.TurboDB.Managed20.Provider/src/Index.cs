/*
 * Manages one index file: it creates a new file, opens an existing one and closes it, and keeps
 * the index's attributes in the user-data area of the B-tree's header page. NewFile and Open write
 * and read that area through a PageSite on page 0, starting at BTree.UserDataOffset, so their
 * layouts must stay in step: a fulltext index stores only its definition, while other indexes
 * store the item count, three flag bytes, the definition and the value size. The storage and page
 * site are shared state. Open sets them, CreateTree, CommitChanges and DiscardChanges use them,
 * and Close releases them. NewFile leaves the index Closed, so Open must follow it before
 * CreateTree. A failed Open or a call to SetLost records an exception, and from then on State
 * reports Defect.
 */
using System;
using System.IO;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    internal class Index
    {
        // (de-)serialization
        internal static TurboDBType[]	turboDBTypeMap = new TurboDBType[]  {TurboDBType.Unknown,     TurboDBType.String,   TurboDBType.SmallInt,  TurboDBType.Float,
                                                                             TurboDBType.Byte,        TurboDBType.Boolean,  TurboDBType.Date,      TurboDBType.Memo,
                                                                             TurboDBType.Enum,        TurboDBType.AutoInc,  TurboDBType.Link,      TurboDBType.Blob,
                                                                             TurboDBType.Relation,    TurboDBType.Time,     TurboDBType.Unknown,   TurboDBType.Unknown,
                                                                             TurboDBType.Integer,     TurboDBType.DateTime, TurboDBType.WideString,TurboDBType.WideMemo,
                                                                             TurboDBType.LargeInt,    TurboDBType.Guid};

        private string name;
        /// <summary>
        /// Selects the header layout. A fulltext header holds only the definition, and Open gives
        /// such an index a fixed value size of 10.
        /// </summary>
        private bool isFulltext;
        private bool inMemory;
        private IndexDefinition indexDefinition;
        private Storage storage;
        private PageSite pageSite;
        /// <summary>
        /// Stored in its own header byte next to mustBeUnique. Here it is only set by Open and
        /// written by WriteUserData, because the IsUnique property reads and writes mustBeUnique.
        /// </summary>
        private bool isUnique;
        private bool mustBeUnique;
        /// <summary>
        /// Written to the header as an Int32. NewFile resets it to 0, and Open sets it to -1 for
        /// fulltext indexes, whose header has no count.
        /// </summary>
        private int itemCount;
        private short valueSize;
        private int pageSize;
        /// <summary>
        /// Set by a failed Open, by a missing storage or by SetLost. Once set, State reports Defect
        /// whether or not a storage is attached, and nothing in this class clears it.
        /// </summary>
        private Exception lostException;

        /// <summary>
        /// Returns false only for the four types listed; any other value, Unknown included, gives
        /// true. IndexVector.Prepare calls it after each level's type is resolved.
        /// </summary>
        internal static bool CanIndex(TurboDBType columnType)
        {
            switch (columnType)
            {
                case TurboDBType.Memo:
                case TurboDBType.Blob:
                case TurboDBType.WideMemo:
                case TurboDBType.Relation:
                    return false;
                default:
                    return true;
            }
        }

        internal Index(string name, bool isFulltext, bool inMemory)
        {
            this.name = name;
            this.isFulltext = isFulltext;
            this.inMemory = inMemory;
        }

        /// <summary>
        /// The code is used as a position in turboDBTypeMap, so code 0 and any code at or past the
        /// map's length are rejected. Positions inside the range that hold Unknown are returned as
        /// Unknown and are not rejected.
        /// </summary>
        internal static TurboDBType DecodeColumnType(byte code)
        {
            if (code < 1 || code >= turboDBTypeMap.Length)
            {
                throw new TurboDBException("Invalid column type");
            }
            return Index.turboDBTypeMap[code];
        }

        /// <summary>
        /// Linear search that returns the first position holding the type. A type absent from the
        /// map yields 0, as does Unknown because position 0 holds Unknown, and DecodeColumnType
        /// rejects 0 when the file is read back.
        /// </summary>
        internal static byte EncodeColumnType(TurboDBType turboDBType)
        {
            byte result = 0;
            for (byte i = (byte)turboDBTypeMap.GetLowerBound(0); i <= (byte)turboDBTypeMap.GetUpperBound(0); i++)
            {
                if (Index.turboDBTypeMap[i] == turboDBType)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        #region Properties

        internal string Name { get { return name; } set { name = value; } }

        internal bool InMemory { get { return inMemory; } }

        /// <summary>
        /// WriteUserData stores this as the expression flag byte, and Open uses that byte to choose
        /// whether to read an IndexExpression or an IndexVector.
        /// </summary>
        internal bool IsCalculated { get { return (indexDefinition is IndexExpression); } }

        internal bool IsSystem { get { return (this.name.StartsWith("sys_")); } }

        internal bool IsFulltext { get { return isFulltext; } }

        /// <summary>
        /// Flag that indicates whether all keys in the index are unique (at the time when the index was created)
        /// Note: the flag isUnique may or may not become TRUE even if mustBeUnique is TRUE because the index was build manually.
        /// In this case it is possible that not all keys are unique. If at the time when a user tries to create a new 
        /// unique key, flag isUnique is still FALSE, the index will be scanned for duplicates first. If duplicates are
        /// found, the operation fails. Otherwise, all subsequent additions of new values do not require an uniqueness test,
        /// which accelerates inserting and updating records.
        /// </summary>
        internal bool IsUnique { get { return mustBeUnique; } set { mustBeUnique = value; } }
        
        internal IndexDefinition Definition { get { return indexDefinition; } set { indexDefinition = value; } }

        /// <summary>
        /// Both ValueSize and PageSize must be positive before NewFile, and Open overwrites both
        /// with the values found in the file.
        /// </summary>
        internal short ValueSize { get { return valueSize; } set { valueSize = value; } }
        
        internal int PageSize { get { return pageSize; } set { pageSize = value; } }

        /// <summary>
        /// Defect takes precedence whenever an exception has been recorded; otherwise only the
        /// presence of an attached storage decides between Open and Closed.
        /// </summary>
        internal IndexState State
        {
            get
            {
                if (storage != null)
                {
                    if (lostException != null)
                        return IndexState.Defect;
                    else
                        return IndexState.Open;
                }
                else
                {
                    if (lostException != null)
                        return IndexState.Defect;
                    else
                        return IndexState.Closed;
                }
            }
        }

        internal Exception LostException { get { return lostException; } }

        #endregion

        /// <summary>
        /// Forwards to the attached storage, so it only works while the index is open; the same
        /// holds for DiscardChanges.
        /// </summary>
        internal void CommitChanges()
        {
            storage.CommitChanges();
        }

        internal void DiscardChanges()
        {
            storage.DiscardChanges();
        }

        internal void NewFile(Storage storage)
        {
            // Checked before any storage or page-site state is touched.
            if (pageSize <= 0 || valueSize <= 0)
            {
                throw new InvalidOperationException("Index requires page size and value size");
            }

            this.itemCount = 0;

            this.storage = storage;
            this.storage.PageSize = this.PageSize;
            this.pageSite = new PageSite(storage);

            // create index tree
            BTree tree = new BTree(storage, this.PageSize);
            tree.SetCompareParameter(this.indexDefinition);
            // WriteUserData runs after Create, so the index attributes are written after the tree
            // has set up the file.
            tree.Create(this.valueSize);

            // create index head attributes
            this.WriteUserData();

            // close storage
            tree.Close();
            tree = null;

            this.pageSite.Dispose();
            // Committing before detaching makes the tree and header reach the storage. The storage
            // object itself is not disposed here, only dropped from this index.
            this.storage.CommitChanges();
            this.storage = null;
        }

        /// <summary>
        /// Opens the tree once with a provisional page size only to learn the file's real one, sets
        /// the storage to that size, and then reads the header in the order WriteUserData writes
        /// it. Storage is assigned before the try block, so after any failure it stays attached and
        /// lostException is set, which makes State report Defect.
        /// </summary>
        public virtual void Open(Storage storage)
        {
            if (this.storage != null)
            {
                throw new TurboDBException("Index '{0}' already open", null, this.Name);
            }
            if (storage == null)
            {
                this.lostException = new TurboDBException("The storage for index '{0}' does not exist", null, this.Name);
                throw this.lostException;
            }
            this.storage = storage;

            // read index attributes to get file's page size
            try
            {
                pageSite = new PageSite(storage);

                // 0x2000 is only a starting value for reading the tree; the page size that the
                // tree reports from the file replaces it on the next lines.
                BTree tree = new BTree(storage, 0x2000 /*guess*/);
                tree.Open();
                pageSize = tree.PageSize;
                tree.Close();
                tree = null;

                // The storage must use the file's page size before page 0 is loaded for the
                // header.
                storage.PageSize = pageSize;
                
                pageSite.LoadPage(0);
                int pos = BTree.UserDataOffset;
                // A fulltext header holds only the definition, so the other attributes get fixed
                // values: count -1, both uniqueness flags false and value size 10.
                if (IsFulltext)
                {
                    this.itemCount = -1;
                    this.isUnique = false;
                    this.mustBeUnique = false;
                    this.indexDefinition = new FulltextIndexDefinition();
                    this.indexDefinition.Read(this.pageSite, ref pos);
                    this.valueSize = 10;
                }
                else
                {
                    // The order must match WriteUserData: an Int32 count, a unique byte, an
                    // expression byte, a must-be-unique byte, the definition, and an Int16 value
                    // size. Any nonzero byte counts as true.
                    this.itemCount = this.pageSite.GetInt32(ref pos);
                    this.isUnique = this.pageSite.GetByte(ref pos) == 0 ? false : true;
                    bool isExpressionIndex = this.pageSite.GetByte(ref pos) == 0 ? false : true;
                    this.mustBeUnique = this.pageSite.GetByte(ref pos) == 0 ? false : true;
                    if (isExpressionIndex)
                        this.indexDefinition = new IndexExpression();
                    else
                        this.indexDefinition = new IndexVector();
                    this.indexDefinition.Read(this.pageSite, ref pos);
                    this.valueSize = this.pageSite.GetInt16(ref pos);
                }
            }
            catch (System.Exception exception)
            {
                this.lostException = exception;
                pageSite.UnloadPage();
                pageSite = null;
                throw;
            }
        }

        /// <summary>
        /// Trims the storage to one page for the header plus the tree's page count times the page
        /// size, and commits both before and after resizing. For example, page size 4096 and 10
        /// tree pages give 4096 + 40960 = 45056 bytes. A second call does nothing harmful, because
        /// both steps check for null.
        /// </summary>
        public virtual void Close()
        {
            if (pageSite != null)
            {
                pageSite.LoadPage(0);
                Int64 size = this.pageSize/* header page*/ + ((Int64)this.pageSize * BTree.GetPageCount(pageSite));
                pageSite.UnloadPage();
                this.storage.CommitChanges();
                this.storage.SetStorageSize(size);
                this.storage.CommitChanges();

                // destroy page site
                this.pageSite.Dispose();
                this.pageSite = null;
            }
            // close storage
            if (storage != null)
            {
                storage.Dispose();
            }
            storage = null;
        }

        /// <summary>
        /// Does nothing while the index is closed.
        /// </summary>
        internal void RenameStorage(string path, bool overwrite)
        {
            if (storage != null)
                storage.Rename(path, overwrite);
        }

        /// <summary>
        /// Lets code outside this class record a failure, after which State reports Defect.
        /// </summary>
        internal void SetLost(Exception exc)
        {
            this.lostException = exc;
        }

        /// <summary>
        /// Returns a tree that is already open over the attached storage and uses this definition
        /// for key comparison. The tree is not tracked here, so closing it is left to the caller.
        /// Open must have succeeded first, because NewFile detaches the storage.
        /// </summary>
        internal BTree CreateTree()
        {
            BTree result = new BTree(this.storage, this.pageSize);
            result.SetCompareParameter(this.indexDefinition);
            result.Open();
            return result;
        }
		
        /// <summary>
        /// Aims for about 100 values per page, caps that at 0x40000 bytes but never below 10
        /// values, and then rounds up to a power of two starting from 256. Value size 20 gives
        /// 2000, rounded to 2048. Value size 5000 gives 500000, capped to 262144 (52 values), so
        /// the result is 262144. Value size 30000 hits the cap with only 8 values, is raised to
        /// 300000 and rounded to 524288. The result is returned and not stored in PageSize.
        /// </summary>
        internal int CalcOptimalPageSize()
        {
            int pageSize = (int)(100 * this.valueSize);
            if (pageSize > 0x40000)
            {
                pageSize = 0x40000;
                if (pageSize / valueSize < 10)
                {
                    pageSize = 10 * valueSize;
                }
            }
            int result = 0x100;
            while (result < pageSize)
            {
                result = result * 2;
            }
            return result;
        }

        /// <summary>
        /// Throws when the index is Closed or Defect, passing any recorded failure along as the
        /// inner exception.
        /// </summary>
        private void AssertOpen()
        { 
            if (this.State != IndexState.Open)
            {
                throw new TurboDBException("Index '{0}' is not available", this.lostException, this.Name);
            }
        }

        /// <summary>
        /// Writes the attributes into page 0 at BTree.UserDataOffset in exactly the order Open
        /// reads them, so a change here must be mirrored in Open.
        /// </summary>
        private void WriteUserData()
        {
            this.pageSite.LoadPage(0);
            int pos = BTree.UserDataOffset;
            if (IsFulltext)
            {
                indexDefinition.Write(pageSite, false, ref pos);
            }
            else
            {
                this.pageSite.SetInt32(ref pos, this.itemCount);
                this.pageSite.SetByte(ref pos, this.isUnique ? (byte)1 : (byte)0);
                this.pageSite.SetByte(ref pos, this.IsCalculated ? (byte)1 : (byte)0);
                this.pageSite.SetByte(ref pos, this.mustBeUnique ? (byte)1 : (byte)0);
                indexDefinition.Write(pageSite, false, ref pos);
                pageSite.SetInt16(ref pos, (Int16)this.valueSize);
            }
        }
    }
}
