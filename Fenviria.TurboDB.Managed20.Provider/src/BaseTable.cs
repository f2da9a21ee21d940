/*
 * Stores one table of a tablespace on disk. The parts are a row storage that holds a header and
 * then fixed-size records, an optional memo storage, an optional blob storage for blobs and wide
 * memos, and one storage per index. Create writes a fresh level-5 header and the companion
 * storages, then leaves the table closed; InternalOpen reads the header back, opens the companions
 * and indexes, and builds system indexes and implicit keys. Appending, replacing and deleting a
 * row first ask catalogServices to check foreign keys, then update long values, the fixed-size
 * record, the record count in the header page and the open index accessors, log the change when
 * logging is on, and last let catalogServices adjust foreign keys. Records are addressed by
 * 1-based position, and deleting a record moves the last record into the gap. CommitChanges and
 * DiscardChanges act on the row, memo, blob and open index storages together.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

  /// <summary>
  /// Holds the header page site, a work page site, the row storage and the memo and blob files
  /// while the table is open. IsOpen depends only on headerPage being non-null, so every path that
  /// disposes headerPage also ends the open state.
  /// </summary>
  internal class BaseTable : Table, IDisposable {

    #region table opening & target support

    /// <summary>
    /// Sets only the name, the temporary flag and the default capacity; no storage is touched until
    /// Create or InternalOpen runs. The extension is stripped, so "Orders.dat" is kept as "Orders".
    /// </summary>
    public BaseTable(string name, ICatalogServices catalogServices, bool temporary)
      : base(catalogServices) {
      this.name = Path.GetFileNameWithoutExtension(name);
      this.temporary = temporary;
      // This capacity is written into the encrypted header by WriteHeaderV5, and ReadHeaderV5
      // rejects a table whose stored value is not positive.
      capacity = 100000;
      headerPage = null;
      workPage = null;
    }

    /// <summary>
    /// Chooses, through the Tablespace property, whether the storages of this table live in the
    /// catalog's main tablespace or in its temporary one.
    /// </summary>
    internal bool Temporary {
      get
      { return temporary; }
    }

    internal override string Name {
      get { return name; }
    }

    /// <summary>
    /// Prefixes the table name with the tablespace file name without its extension: tablespace file
    /// "Shop.tdb" and table "Orders" give "Shop.Orders".
    /// </summary>
    internal override string LongName {
      get {
        return (Path.GetFileNameWithoutExtension(storage.Tablespace.FileName) + "." + Name);
      }
    }

    /// <summary>
    /// Adds ".dat" only when Name has no extension of its own. "Orders" becomes "Orders.dat". A
    /// name such as "my.orders" already has the extension ".orders", so it is used unchanged. Memo,
    /// blob and index names are all derived from this value or from name.
    /// </summary>
    internal string FilePath {
      get {
        string fileName = Name;
        if (Path.GetExtension(fileName).Length == 0) {
          fileName = Path.ChangeExtension(fileName, ".dat");
        }
        return fileName;
      }
    }

    /// <summary>
    /// Set this before Create to choose the algorithm that WriteHeaderV5 records. After
    /// InternalOpen it holds the instance built from the header's algorithm byte and the password,
    /// or null for an unencrypted table.
    /// </summary>
    internal Encryption Encryption {
      get { return encryption; }
      set { encryption = value; }
    }

    /// <summary>
    /// Disposing is the same as Close, so a table opened in a using block has its temporary and
    /// redundant indexes cleaned up and its storage trimmed on exit.
    /// </summary>
    public void Dispose() {
      Close();
    }

    /// <summary>
    /// Replaces this table's columns, keys, checks, foreign keys and user indexes with copies taken
    /// from another table, and the encryption reference is shared. It is meant to run before
    /// Create, which builds its storages from exactly these lists.
    /// </summary>
    public void CopyStructure(BaseTable table) {
      encryption = table.Encryption;

      ColumnDefinitions.Clear();
      foreach (ColumnDefinition col in table.ColumnDefinitions) {
        ColumnDefinitions.Add(col.Clone());
      }
      keys.Clear();
      foreach (Key key in table.keys) {
        AddKey(key.Clone());
      }
      checks.Clear();
      foreach (CheckConstraint check in table.checks) {
        checks.Add(check.Copy());
      }
      foreignKeys.Clear();
      foreach (ForeignKey fk in table.foreignKeys) {
        foreignKeys.Add(fk.Copy());
      }
      Indexes.Clear();
      foreach (Index index in table.Indexes) {
        // System indexes are skipped because InitSystemIndexes builds them again from keys,
        // foreign keys and columns when the table is opened. Indexes without a definition are
        // skipped too.
        if (!index.IsSystem && index.Definition != null) {
          IndexDefinition func = index.Definition.Copy();
          // InitIndex only registers the index in Indexes; its storage is created later by Create
          // or CreateIndexStorage.
          InitIndex(index.Name, func, index.IsUnique, index.InMemory);
        }
      }
    }

    /// <summary>
    /// Builds all storages for a new table from the current definition. It writes the header,
    /// creates a memo storage if any column is a memo, a blob storage if any column is a blob or
    /// wide memo, and one storage per registered index, then commits. It ends by disposing the
    /// header page and the storage, so IsOpen is false afterwards and the table has to be opened
    /// before rows can be used.
    /// </summary>
    public void Create() {
      // create the row storage
      Tablespace.CreateStorage(FilePath, -1);
      // The row storage is fetched without an encryption object: records are encrypted one at a
      // time by WriteRecord, and the header is encrypted by WriteHeaderV5, not by the storage.
      storage = Tablespace.GetStorage(FilePath, null);
      if (storage == null) { throw new TurboDBException(@"Cannot open storage '{0}' for table '{1}'.", null, FilePath, LongName); }

      headerPage = new PageSite(storage);
      headerPage.LoadPage(0);
      // WriteHeaderV5 also sets indexesOffset and commits the storage, so the header is on disk
      // before the companion storages are created.
      WriteHeaderV5();

      // create the memo storage
      foreach (ColumnDefinition col in ColumnDefinitions) {
        // The break means that a single memo storage serves all memo columns, however many there
        // are.
        if (col.Domain.BaseType == TurboDBType.Memo) {
          storage.Tablespace.CreateStorage(CalcMemoPath(), -1);
          Storage memoStorage = storage.Tablespace.GetStorage(CalcMemoPath(), CreateEncryption());
          memoFile = new MemoFile();
          memoFile.NewFile(memoStorage);
          break;
        }
      }

      // create the blob storage
      foreach (ColumnDefinition col in ColumnDefinitions) {
        // Blob and wide-memo columns share one blob storage; WideMemo values go through blobFile,
        // not memoFile.
        if (col.Domain.BaseType == TurboDBType.Blob || col.Domain.BaseType == TurboDBType.WideMemo) {
          storage.Tablespace.CreateStorage(CalcBlobPath(), -1);
          Storage blobStorage = storage.Tablespace.GetStorage(CalcBlobPath(), CreateEncryption());
          blobFile = new BlobFile();
          blobFile.NewFile(blobStorage);
          break;
        }
      }

      // create index storages
      foreach (Index index in Indexes) {
        // Each index storage is named "<table>!<index>.ind", or ".ift" for fulltext, and is
        // created with the index's own page size.
        string indexName = CalcIndexFileName(index);
        storage.Tablespace.CreateStorage(indexName, index.PageSize);
        Storage indexStorage = storage.Tablespace.GetStorage(indexName, null);
        index.NewFile(indexStorage);
      }
      storage.CommitChanges();

      headerPage.Dispose(); headerPage = null;
      storage.Dispose(); storage = null;
    }

    /// <summary>
    /// True from a successful InternalOpen until DoClose, and false after Create, which disposes
    /// the header page.
    /// </summary>
    internal override bool IsOpen {
      get { return (headerPage != null); }
    }

    /// <summary>
    /// DoClose runs only on an open table, so closing twice is harmless for this class; base.Close
    /// runs in both cases.
    /// </summary>
    internal override void Close() {
      if (IsOpen) {
        DoClose();
      }
      base.Close();
    }

    /// <summary>
    /// Moves every storage to names derived from newName, in this order: indexes, memo, blob, then
    /// the row storage. If any rename throws, the old name is restored and each part whose old
    /// storage no longer exists (because it had already moved) is renamed back without overwrite,
    /// in reverse order, before the exception is rethrown.
    /// </summary>
    internal void Rename(string newName, bool overwrite) {
      Tablespace ts = storage.Tablespace;
      string oldName = name;
      // name is switched before the renames because CalcIndexFileName, CalcMemoPath, CalcBlobPath
      // and FilePath all derive from it, so each call below yields the new target name.
      name = newName;
      try {
        foreach (Index index in Indexes) {
          index.RenameStorage(CalcIndexFileName(index), overwrite);
        }
        if (memoFile != null) {
          memoFile.Rename(CalcMemoPath(), overwrite);
        }
        if (blobFile != null) {
          blobFile.Rename(CalcBlobPath(), overwrite);
        }
        storage.Rename(Path.GetFileName(FilePath), overwrite);
      }
      catch (Exception ) {
        // With the old name back, each existence check asks whether the storage under the old name
        // is gone. Only parts that were actually moved are then moved back.
        name = oldName;
        if (!Tablespace.ExistsStorage(Path.GetFileName(FilePath))) {
          storage.Rename(Path.GetFileName(FilePath), false);
        }
        if (blobFile != null && !Tablespace.ExistsStorage(CalcBlobPath())) {
          blobFile.Rename(CalcBlobPath(), false);
        }
        if (memoFile != null && !Tablespace.ExistsStorage(CalcMemoPath())) {
          memoFile.Rename(CalcMemoPath(), false);
        }
        foreach (Index index in Indexes) {
          if (!Tablespace.ExistsStorage(CalcIndexFileName(index))) {
            index.RenameStorage(CalcIndexFileName(index), false);
          }
        }
        throw;
      }
    }

    /// <summary>
    /// Removes the table completely. The indexes go first, while the header page is still open,
    /// because DeleteIndex rewrites the index list in the header. After a commit the table is
    /// closed, and the memo, blob and row storages are deleted.
    /// </summary>
    internal void Erase() {
      AssertOpen();
      // Erase Indexes
      while (Indexes.Count > 0) {
        // Deleting from the end keeps the loop simple. It removes every index, system ones
        // included, and deletes each one's storage.
        DeleteIndex(Indexes[Indexes.Count - 1]);
      }
      CommitChanges();
      // The tablespace reference is taken before DoClose because DoClose disposes storage and sets
      // it to null.
      Tablespace ts = storage.Tablespace;
      DoClose();
      // delete memo file if there is one
      if (memoFile != null) {
        memoFile.Close();
        ts.DeleteStorage(CalcMemoPath());
      }
      // delete blob file if there is one
      if (blobFile != null) {
        blobFile.Close();
        ts.DeleteStorage(CalcBlobPath());
      }
      // delete row storage
      ts.DeleteStorage(FilePath);
    }

    /// <summary>
    /// The in-memory count, kept in step with the header by WriteRecordCount after every append,
    /// delete and Clear.
    /// </summary>
    internal override int RecordCount {
      get { return recordCount; }
    }

    /// <summary>
    /// Verifies every open index. It throws if an index was marked lost while being opened. For
    /// each accessor it walks the tree in order and checks that no value sorts after its successor,
    /// that no two neighbours in a unique index have equal keys, and that the number of entries
    /// equals recordCount.
    /// </summary>
    internal override void Check() {
      // - check if indexes have same number of rows as the table
      int cntr;

      // check for defect indices
      foreach (Index index in Indexes) {
        if (index.LostException != null) {
          throw new TurboDBException(@"Index '{0}' is not usable. {1}", null, index.Name, index.LostException.Message);
        }
      }

      // The two work buffers take turns holding the previous and the current value, so each
      // adjacent pair is compared without copying. With 3 entries, cntr becomes 1 at the first
      // value, then 2 and 3 at the next two, and the walk stops when no further value is found.
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        cntr = 0;
        // read first value
        bool found = idxAccessor.Tree.FindFirstValue(idxAccessor.WorkBuffer1);
        while (found) {
          ++cntr;
          // read next value
          if (!idxAccessor.Tree.FindNextValue(idxAccessor.WorkBuffer1, idxAccessor.WorkBuffer2)) { break; }
          // CompareIndexValues orders whole index values; CompareIndexKeys compares only the key
          // part, which is what uniqueness depends on.
          int cmp1 = CompareIndexValues(idxAccessor.WorkBuffer1, 0, idxAccessor.WorkBuffer2, 0, idxAccessor.Definition);
          if (idxAccessor.Index.IsUnique && CompareIndexKeys(idxAccessor.WorkBuffer1, 0, idxAccessor.WorkBuffer2, 0, idxAccessor.Definition) == 0) {
            throw new TurboDBException("Unique index '{0}' contains equal items. Update the index. If the problem persists, there are duplicate rows in the table, which must not be there.", null, idxAccessor.Index.Name);
          }
          if (cmp1 > 0) {
            throw new TurboDBException("Index items sorted in wrong order.");
          }
          ++cntr;
          // read next value
          if (!idxAccessor.Tree.FindNextValue(idxAccessor.WorkBuffer2, idxAccessor.WorkBuffer1)) { break; }
          int cmp = CompareIndexValues(idxAccessor.WorkBuffer2, 0, idxAccessor.WorkBuffer1, 0, idxAccessor.Definition);
          bool same = CompareIndexKeys(idxAccessor.WorkBuffer2, 0, idxAccessor.WorkBuffer1, 0, idxAccessor.Definition) == 0;
          if ((idxAccessor.Index.IsUnique && same) || cmp > 0) {
            if (idxAccessor.Index.IsUnique && same) {
              throw new TurboDBException("Unique index '{0}' contains equal items. Update the index. If the problem persists, there are duplicate rows in the table, which must not be there.", null, idxAccessor.Index.Name);
            } else if (cmp > 0) {
              throw new TurboDBException("Items in index '{0}' are not sorted correctly. Update the index.", null, idxAccessor.Index.Name);
            }
          }
        }
        // A count that differs from recordCount means index entries are missing or left over, for
        // example from an interrupted update.
        if (cntr != recordCount) { throw new TurboDBException("Index has not the same number of rows as the table."); }
      }
    }

    /// <summary>
    /// Passing null turns logging off; appends, replaces and deletes only report to the log when
    /// one is set and its Logging flag is true.
    /// </summary>
    internal void SetModificationLog(IModificationLog log) {
      modificationLog = log;
    }

    #endregion
    #region data server support

    /// <summary>
    /// Records start at fileOffset and are 1-based. With fileOffset 16384 and RecordSize 100,
    /// record 3 starts at 16384 + 2 * 100 = 16584. The buffer is decrypted in place only when a
    /// decrypter is passed.
    /// </summary>
    internal override void ReadRecord(int recNo, byte[] data, Encryption decrypter) {
      long pos = fileOffset + (recNo - 1) * RecordSize;
      storage.ReadData(pos, RecordSize, data);
      // decrypt record if it is encrypted
      if (decrypter != null) {
        decrypter.Decrypt(data, 0, RecordSize);
      }
    }

    /// <summary>
    /// pageNo is the offset that AppendRecord or ReplaceRecord stored in the memo column of the
    /// record.
    /// </summary>
    internal override void ReadMemo(int pageNo, StringBuilder memo, int length) {
      memoFile.ReadMemo(pageNo, memo, length);
    }

    internal override void ReadWideMemo(int pageNo, StringBuilder memo, int length) {
      blobFile.ReadMemo(pageNo, memo, length);
    }

    internal override void ReadBlob(int pageNo, Blob blob) {
      blobFile.ReadBlob(pageNo, blob);
    }

    /// <summary>
    /// Writes one record at its 1-based position. allowAppend is true only when appending past the
    /// current end. If the table has a record-id column, the stored counter is first raised so that
    /// the next generated id is larger than any id written.
    /// </summary>
    internal void WriteRecord(int recNo, byte[] data, bool allowAppend) {
      if (RecordIdColDef != null) {
        // Example: the header holds next value 10, so the current id is 9. Writing a record with
        // id 15 calls SetCurrentRecordId(15), which stores 16.
        int recId = Buffers.GetInt32(data, RecordIdColDef.BufferPos);
        if (recId >= GetCurrentRecordId()) { SetCurrentRecordId(recId); }
      }
      if (encryption != null) {
        // The caller's buffer is encrypted in place for the write.
        encryption.Encrypt(data, 0, (UInt16)RecordSize);
      }
      try {
        long pos = fileOffset + (recNo - 1) * RecordSize;
        storage.WriteData(pos, RecordSize, data, allowAppend); //allow append
      }
      finally {
        // Decrypting in finally returns the caller's buffer to plaintext even when WriteData
        // throws, so callers can keep using data after the call.
        if (encryption != null) {   // make sure record is decrypted
          encryption.Decrypt(data, 0, (UInt16)RecordSize);
        }
      }
    }

    /// <summary>
    /// The header holds the next value to hand out, so the current id is that value minus one: a
    /// stored 5 gives 4. Tables without a record-id column report 0.
    /// </summary>
    internal override int GetCurrentRecordId() {
      int res;
      ColumnDefinition idColDef = RecordIdColDef;
      if (idColDef != null) {
        headerPage.LoadPage(0);
        res = headerPage.GetInt32(nextAutoIncOffset) - 1;
      }
      else { res = 0; }
      return res;
    }

    /// <summary>
    /// Stores value + 1 as the next id, the inverse of GetCurrentRecordId.
    /// </summary>
    internal override void SetCurrentRecordId(int value) {
      headerPage.LoadPage(0);
      headerPage.SetInt32(nextAutoIncOffset, value + 1);
    }

    /// <summary>
    /// Writes the stored next value into the record-id column of currentRecord and advances the
    /// stored value by one. With 7 stored, the record gets 7 and the header then holds 8. It
    /// refuses at int.MaxValue so that the increment cannot overflow.
    /// </summary>
    internal override void SetNewAutoInc(byte[] currentRecord) {
      if (recordIdColDef != null) {
        headerPage.LoadPage(0);
        int nextAutoInc = headerPage.GetInt32(nextAutoIncOffset);
        if (nextAutoInc >= int.MaxValue) {
          throw new TurboDBBoundaryException("Maximum of auto increment values reached", null);
        }
        SetRecordValue(currentRecord, recordIdColDef, (long)nextAutoInc);
        headerPage.SetInt32(nextAutoIncOffset, nextAutoInc + 1);
      }
    }

    /// <summary>
    /// Lowers the stored next value by one, undoing one SetNewAutoInc. Nothing stops it going below
    /// the last value handed out.
    /// </summary>
    internal override void RevertAutoInc() {
      ColumnDefinition autoIncCol = RecordIdColDef;
      if (autoIncCol != null) {
        headerPage.LoadPage(0);
        int nextAutoInc = headerPage.GetInt32(nextAutoIncOffset);
        headerPage.SetInt32(nextAutoIncOffset, nextAutoInc - 1);
      }
    }

    /// <summary>
    /// Appends data as record recordCount + 1. All checks come first: foreign keys, then uniqueness
    /// for every unique index, so a violation throws before any storage is written. Long values are
    /// written next and their offsets put into data, then the record and its index entries, then
    /// the log entry and the foreign key adjustment.
    /// </summary>
    internal override void AppendRecord(byte[] data, RecordBlob[] longValues) {
      // check inserting data
      catalogServices.CheckForeignKeys(this, null, data);
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        if (idxAccessor.Index.IsUnique) {
          // The value is built in WorkBuffer2 because CheckIndexUniqueness writes what it finds
          // into WorkBuffer1.
          CalcIndexValue(data, 0, idxAccessor.Index.Definition, idxAccessor.WorkBuffer2);
          CheckIndexUniqueness(idxAccessor, idxAccessor.WorkBuffer2);
        }
      }
      // write blob and memo records to blob and memo file
      for (int i = 0; i < ColumnCount; ++i) {
        // A null longValues array means no long values are written. Entries flagged updated are
        // skipped and keep whatever offset data already holds.
        if (longValues != null) {
          if (longValues[i].memo != null || longValues[i].blob != null) {
            if (!longValues[i].updated) {
              int offset;
              switch (ColumnDefinitions[i].Domain.BaseType) {
              case TurboDBType.Memo:
                // An empty value stores offset 0, which DeleteRecord reads as "no long value" and
                // does not try to free.
                if (longValues[i].memo.Length > 0) {
                  offset = memoFile.AppendMemo(longValues[i].memo);
                }
                else { offset = 0; }
                break;
              case TurboDBType.WideMemo:
                if (longValues[i].memo.Length > 0) {
                  offset = blobFile.AppendMemo(longValues[i].memo);
                }
                else { offset = 0; }
                break;
              case TurboDBType.Blob:
                if (longValues[i].blob.Length > 0) {
                  offset = blobFile.AppendBlob(longValues[i].blob);
                }
                else { offset = 0; }
                break;
              default:
                offset = 0;
                break;
              }
              SetRecordValue(data, ColumnDefinitions[i], offset);
            }
          }
        }
      }
      // write record
      WriteRecord(recordCount + 1, data, true);
      // adjust auto inc value
      if (recordIdColDef != null) {
        if ((int)GetRecordValue(data, recordIdColDef) > GetCurrentRecordId()) { SetNewAutoInc(data); }
      }
      // The count is raised after the write, so a table of 7 records writes the new one at
      // position 8, and 8 becomes both the count and the record number passed to the indexes.
      recordCount += 1;
      WriteRecordCount(recordCount);
      // Fulltext indexes read column text from the record and longValues; the other indexes get
      // the value calculated for record number recordCount.
      InsertRecordIntoIndexes(recordCount, data, longValues);
      if (modificationLog != null) {
        if (modificationLog.Logging) {
          modificationLog.RecordAppended(this.name, recordCount, data, longValues);
        }
      }
      catalogServices.AdjustForeignKeys(this, null, data);
    }

    /// <summary>
    /// Replaces record recNo, whose current content is prevData, with newData. For every index it
    /// removes the old entry and adds the new one, checking unique indexes first. It rewrites the
    /// long values given in newLongValues at their old offsets and stores the resulting offsets
    /// into newData, then writes the record and logs it. When a fulltext index exists,
    /// newLongValues must not be null, because its entries are read for long columns.
    /// </summary>
    internal override void ReplaceRecord(int recNo, byte[] prevData, byte[] newData, RecordBlob[] newLongValues) {
      // check replacing data
      catalogServices.CheckForeignKeys(this, prevData, newData);

      // save previous values of longs before writing the record. Otherwise they will get lost.
      RecordBlob[] prevRecordLongs = null;
      // The previous long values are loaded only when a modification log or a fulltext index needs
      // their text.
      if (modificationLog != null || this.HasFulltextIndex) {
        prevRecordLongs = new RecordBlob[this.ColumnCount];
        ReadLongValues(prevData, prevRecordLongs);
      }
      // update indexes
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        // A fulltext index is updated by removing the old record's words and adding the new ones
        // for the same record number. SetFieldBuffer points the table's field objects at prevData
        // and then at newData so that GetString reads from those buffers.
        if (idxAccessor.Index.IsFulltext) {
          FulltextIndex idx = (FulltextIndex)idxAccessor;
          // remove record text for old record
          idx.ClearWordBuffer();
          this.SetFieldBuffer(prevData, prevRecordLongs);
          try {
            for (int j = 0; j < idx.FulltextIndexDef.ColumnCount; j++) {
              Int16 columnIndex = idx.FulltextIndexDef.GetColumnIndex(j);
              // Long columns whose new value is not supplied (memo and blob both null) keep their
              // stored text, so they are neither removed nor re-added, and their words stay in the
              // index.
              if (this.ColumnDefinitions[columnIndex].IsLong && ((newLongValues[columnIndex].memo == null) && (newLongValues[columnIndex].blob == null))) {
                continue;
              }
              idx.RemoveRecordText(recNo, this.recordFields[columnIndex].GetString(true));
            }
            // add record text for new record
            this.SetFieldBuffer(newData, newLongValues);
            for (int j = 0; j < idx.FulltextIndexDef.ColumnCount; j++) {
              Int16 columnIndex = idx.FulltextIndexDef.GetColumnIndex(j);
              if (this.ColumnDefinitions[columnIndex].IsLong && ((newLongValues[columnIndex].memo == null) && (newLongValues[columnIndex].blob == null))) {
                continue;
              }
              idx.AddRecordText(recNo, this.recordFields[columnIndex].GetString(true));
            }
            idx.ApplyRecords();
          }
          finally {
            // The field objects are pointed back at the table's own recBuffer in every case, so
            // later reads through recordFields are not left on a caller's buffer.
            this.SetFieldBuffer(this.recBuffer, null);
          }
        }
        else {
          // The new value goes into WorkBuffer2 and the old one into WorkBuffer1. When they
          // compare equal the index is left untouched.
          CalcIndexValue(newData, recNo, idxAccessor.Definition, idxAccessor.WorkBuffer2);
          CalcIndexValue(prevData, recNo, idxAccessor.Definition, idxAccessor.WorkBuffer1);
          if (CompareIndexValues(idxAccessor.WorkBuffer2, 0, idxAccessor.WorkBuffer1, 0, idxAccessor.Definition) != 0) {
            if (idxAccessor.Index.IsUnique) {
              CheckIndexUniqueness(idxAccessor, idxAccessor.WorkBuffer2);
            }
            // The old value is calculated again because CheckIndexUniqueness has just used
            // WorkBuffer1 as its output and overwritten it.
            CalcIndexValue(prevData, recNo, idxAccessor.Definition, idxAccessor.WorkBuffer1);
            idxAccessor.Tree.DeleteValue(idxAccessor.WorkBuffer1);
            idxAccessor.Tree.InsertValue(idxAccessor.WorkBuffer2);
          }
        }
      }
      // write blob- and memo-records to blob- and memo-file
      for (int i = 0; i < ColumnCount; ++i) {
        // A long value is rewritten only when a new memo or blob is supplied; otherwise the column
        // in newData is left as the caller set it.
        switch (ColumnDefinitions[i].ColumnType) {
        case TurboDBType.Memo:
          if (newLongValues[i].memo == null) { continue; }
          // The offset stored in the old record is handed to WriteMemo, and the offset it returns
          // is written into newData, since a changed value may end up at another position.
          Int32 memoOffset = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
          memoOffset = memoFile.WriteMemo(memoOffset, newLongValues[i].memo);
          Buffers.SetInt32(newData, ColumnDefinitions[i].BufferPos, memoOffset);
          break;
        case TurboDBType.WideMemo:
          if (newLongValues[i].memo == null) { continue; }
          memoOffset = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
          memoOffset = blobFile.WriteMemo(memoOffset, newLongValues[i].memo);
          Buffers.SetInt32(newData, ColumnDefinitions[i].BufferPos, memoOffset);
          break;
        case TurboDBType.Blob:
          if (newLongValues[i].blob == null) { continue; }
          Int32 blobOffset = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
          blobOffset = blobFile.WriteBlob(blobOffset, newLongValues[i].blob);
          Buffers.SetInt32(newData, ColumnDefinitions[i].BufferPos, blobOffset);
          break;
        default: continue;
        }
      }
      // write record
      WriteRecord(recNo, newData, false);
      // log modification
      if (modificationLog != null) {
        if (modificationLog.Logging) {
          modificationLog.RecordReplaced(this.name, recNo, prevData, prevRecordLongs, newData, newLongValues);
        }
      }
      catalogServices.AdjustForeignKeys(this, prevData, newData);
    }

    /// <summary>
    /// Reads the current record, decrypted, into buffer so that it can serve as prevData for
    /// ReplaceRecord.
    /// </summary>
    internal override void ReadReplaceRecord(int recNo, byte[] buffer, byte[] newData, RecordBlob[] longValues) {
      ReadRecord(recNo, buffer, encryption);
      ReplaceRecord(recNo, buffer, newData, longValues);
    }

    /// <summary>
    /// Deletes record recNo, whose content is prevData. It frees the record's memo and blob
    /// entries, removes its index entries, then keeps the records contiguous by moving the last
    /// record into the freed position. Record numbers are therefore not stable: after a delete, the
    /// record that was last carries recNo.
    /// </summary>
    internal override void DeleteRecord(int recNo, byte[] prevData) {
      // check deletion
      catalogServices.CheckForeignKeys(this, prevData, null);
      // load long values, if needed
      RecordBlob[] prevRecordLongs = null;
      if (modificationLog != null || this.HasFulltextIndex) {
        prevRecordLongs = new RecordBlob[this.ColumnCount];
        ReadLongValues(prevData, prevRecordLongs);
      }
      // free memo and blob records
      for (int i = 0; i < ColumnCount; ++i) { 
        switch (ColumnDefinitions[i].ColumnType) {
        case TurboDBType.Memo: {
            int intValue = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
            // An offset of 0 or less means the column holds no long value, matching the 0 written
            // by AppendRecord for empty values.
            if (intValue <= 0) { continue; }
            memoFile.DeleteMemo(intValue);
            break;
          }
        case TurboDBType.WideMemo: {
            int intValue = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
            if (intValue <= 0) { continue; }
            blobFile.DeleteMemo(intValue);
            break;
          }
        case TurboDBType.Blob: {
            int intValue = Buffers.GetInt32(prevData, ColumnDefinitions[i].BufferPos);
            if (intValue > 0) { blobFile.DeleteBlob(intValue); }
          }
          break;
        default: continue;
        }
      }
      // remove from indexes
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        if (idxAccessor.Index.IsFulltext) {
          FulltextIndex idx = (FulltextIndex)idxAccessor;
          this.SetFieldBuffer(prevData, prevRecordLongs);
          try {
            idx.ClearWordBuffer();
            for (int j = 0; j < idx.FulltextIndexDef.ColumnCount; j++) {
              idx.RemoveRecordText(recNo, this.recordFields[idx.FulltextIndexDef.GetColumnIndex(j)].GetString(true));
            }
            idx.ApplyRecords();
          }
          finally {
            this.SetFieldBuffer(this.recBuffer, null);
          }
        }
        else {
          CalcIndexValue(prevData, recNo, idxAccessor.Definition, idxAccessor.WorkBuffer1);
          idxAccessor.Tree.DeleteValue(idxAccessor.WorkBuffer1);
        }
      }
      // fill in gap by copying last record
      if (recNo < recordCount) {
        // recBuffer receives the decrypted last record, and WriteRecord encrypts it again for the
        // new slot.
        ReadRecord(recordCount, recBuffer, encryption);
        WriteRecord(recNo, recBuffer, false);
        RecordBlob[] lastRecordLongs = null;
        foreach (IndexAccessor idxAccessor in indexAccessors) {
          if (idxAccessor.Index.IsFulltext) {
            if (lastRecordLongs == null) { lastRecordLongs = new RecordBlob[this.ColumnCount]; }
            // The moved record's long values are needed because its fulltext words are moved from
            // record number recordCount to recNo.
            this.ReadLongValues(recBuffer, lastRecordLongs);
            FulltextIndex idx = (FulltextIndex)idxAccessor;
            this.SetFieldBuffer(recBuffer, lastRecordLongs);
            try {
              idx.ClearWordBuffer();
              for (int j = 0; j < idx.FulltextIndexDef.ColumnCount; j++) {
                String text = this.recordFields[idx.FulltextIndexDef.GetColumnIndex(j)].GetString(true);
                idx.RemoveRecordText(recordCount, text);
                idx.AddRecordText(recNo, text);
              }
              idx.ApplyRecords();
            }
            finally {
              this.SetFieldBuffer(this.recBuffer, null);
            }
          }
          else {
            // Non-fulltext entries are deleted under the old record number and inserted again
            // under recNo, since the record number takes part in the calculated index value.
            CalcIndexValue(recBuffer, recordCount, idxAccessor.Definition, idxAccessor.WorkBuffer1);
            idxAccessor.Tree.DeleteValue(idxAccessor.WorkBuffer1);
            CalcIndexValue(recBuffer, recNo, idxAccessor.Definition, idxAccessor.WorkBuffer1);
            idxAccessor.Tree.InsertValue(idxAccessor.WorkBuffer1);
          }
        }
      }
      recordCount -= 1;
      WriteRecordCount(recordCount);
      if (modificationLog != null) {
        if (modificationLog.Logging) {
          modificationLog.RecordDeleted(this.name, recNo, prevData, prevRecordLongs);
        }
      }
      catalogServices.AdjustForeignKeys(this, prevData, null);
    }

    internal override void ReadDeleteRecord(int recNo, byte[] buffer) {
      ReadRecord(recNo, buffer, encryption);
      DeleteRecord(recNo, buffer);
    }

    /// <summary>
    /// Empties the table but keeps its definition. The page sites are unloaded, the row storage is
    /// cut back to fileOffset so only the header remains, the count is set to 0, every open index
    /// tree is emptied, and the changes are committed. Memo and blob storages are not touched.
    /// </summary>
    internal override void Clear() {
      // Unloading makes later header accesses reload page 0 from storage; WriteRecordCount below
      // does so.
      headerPage.UnloadPage();
      workPage.UnloadPage();
      // reset file size
      storage.SetStorageSize(fileOffset);
      // reset record count
      recordCount = 0;
      WriteRecordCount(recordCount);
      // reset all indexes
      foreach (IndexAccessor idxAccessor in indexAccessors) { idxAccessor.Tree.Empty(); }
      CommitChanges();
    }

    #endregion
    #region index management

    /// <summary>
    /// Picks names "tmp000" to "tmp999" at random until one is unused both as an index of this
    /// table and as an index storage in the tablespace. Indexes with a "tmp" prefix are deleted by
    /// DoClose when the table closes.
    /// </summary>
    internal string GetNewTempIndexName(bool isFulltext) {
      string result;
      Random rnd = new Random();
      do { result = String.Format("tmp{0:000}", rnd.Next(1000)); }
      while (GetIndex(result) != null || (storage.Tablespace.ExistsStorage(CalcIndexFileName(result, isFulltext))));
      return result;
    }

    internal void CreateIndex(string indexName, IndexDefinition definition, bool unique) {
      CreateIndex(indexName, definition, unique, false);
    }

    /// <summary>
    /// Adds a new index, creates its storage, fills it from all rows, and for a unique index
    /// verifies that no two rows share a key. The definition is prepared against this table's
    /// columns before anything else, so a bad definition fails before the index is registered. A
    /// name already in use throws before anything is created.
    /// </summary>
    internal void CreateIndex(string indexName, IndexDefinition definition, bool unique, bool inMemory) {
      definition.Prepare(ColumnDefinitions, this.recordFields, this.catalogServices);
      Index index;
      // Is Index defined?
      if (GetIndex(indexName) != null) { throw new TurboDBException(@"Table '{0}' has already an index called '{1}'.", null, Name, indexName); }
      index = InitIndex(indexName, definition, unique, inMemory);
      CreateIndexStorage(index);
      EnsureIndexOpen(index);
      try {
        // If the rebuild fails, or a unique index finds equal keys in the rows, the half-built index
        // and its storage are removed so the table does not keep a broken index.
        RebuildIndex(index);
        if (unique && !CheckIsIndexUnique(GetIndexAccessor(index))) {
          throw new TurboDBConstraintViolationException(indexName, "Rows must be unique with respect to this key/index.", null);
        }
      }
      catch (Exception ) {
        // DeleteIndex closes the index, deletes its storage and rewrites the header's index list,
        // undoing InitIndex and CreateIndexStorage.
        DeleteIndex(index);
        throw;
      }
      CommitChanges();
    }

    /// <summary>
    /// Empties the index and inserts a value for every record from 1 to RecordCount. Fulltext
    /// indexes rebuild themselves from the table instead.
    /// </summary>
    internal void RebuildIndex(Index index) {
      EnsureIndexOpen(index);

      //  empty index
      IndexAccessor idxAccessor = GetIndexAccessor(index);
      idxAccessor.Tree.Empty();

      byte[] data = new byte[RecordSize];
      // insert all records into Index
      if (index.IsFulltext) {
        FulltextIndexDefinition fulltextIndexDef = (FulltextIndexDefinition)index.Definition;
        ((FulltextIndex)idxAccessor).Rebuild(this);
      }
      else {
        for (int recNo = 1; recNo <= RecordCount; recNo++) {
          // Reading with a null decrypter and decrypting afterwards has the same effect as passing
          // encryption to ReadRecord.
          ReadRecord(recNo, data, null);
          if (encryption != null) { encryption.Decrypt(data, 0, RecordSize); }
          CalcIndexValue(data, recNo, index.Definition, idxAccessor.WorkBuffer1);

          idxAccessor.Tree.InsertValue(idxAccessor.WorkBuffer1);
          // Every 1000 records the changes are committed if the tablespace cache has reached its
          // limit, so rebuilding a large table does not keep all changed pages pending.
          if ((recNo % 1000) == 0 && storage.Tablespace.IsCacheSizeReached) { CommitChanges(); }
        }
      }
      idxAccessor.Index.CommitChanges();
    }

    /// <summary>
    /// Requires an open table. A missing storage is ignored so that an index whose file was never
    /// created can still be removed. After the instance is removed, any further entry with an equal
    /// identifier name is dropped as well, and the header's index list is rewritten.
    /// </summary>
    internal void DeleteIndex(Index index) {
      AssertOpen();
      CloseIndex(index);
      try {
        storage.Tablespace.DeleteStorage(CalcIndexFileName(index));
      }
      catch (StorageNotFoundException) { }
      Indexes.Remove(index);
      for (int i = Indexes.Count - 1; i >= 0; --i) {
        if (Indexes[i].Name.IsTdbIdentifierEqual(index.Name)) {
          Indexes.RemoveAt(i);
        }
      }
      WriteIndexes();
    }

    /// <summary>
    /// The storage is renamed first, so if that throws, the index keeps its old name and the header
    /// is not changed.
    /// </summary>
    internal void RenameIndex(Index index, string newName) {
      index.RenameStorage(CalcIndexFileName(newName, index.IsFulltext), false);
      index.Name = newName;
      WriteIndexes();
    }

    /// <summary>
    /// Registers, in memory only, the indexes the table needs but lacks. There is a unique index
    /// per key (except a key made of the record-id column alone), a non-unique index per foreign
    /// key, an indication index and a record-id index for the record-id column, and an index per
    /// link column. WriteIndexes leaves "sys_" names out of the header except "sys_id", so most of
    /// these are rebuilt on every open.
    /// </summary>
    internal void InitSystemIndexes() {
      // create hierarchical key indexes
      foreach (Key k in keys) {
        if ((k.ColumnCount != 1) || (RecordIdColDef == null) || (k.GetColumnIndex(0) != RecordIdColDef.ColumnIndex)) {
          // key is not the RecordId key => search index definition based on this key already exists
          IndexVector keyDefinition = new IndexVector();
          for (int i = 0; i < k.ColumnCount; ++i) {
            keyDefinition.AddLevel((short)k.GetColumnIndex(i), ColumnDefinitions[k.GetColumnIndex(i)].ColumnType, (short)ColumnDefinitions[k.GetColumnIndex(i)].BufferSize, false);
          }
          // An existing index matching the key's columns is reused, so a user index on the same
          // columns prevents a second system index.
          if (FindIndexForDefinition(keyDefinition, false, true, false) == null) {
            string indexName;
            if (String.IsNullOrEmpty(k.Name)) { indexName = CreateKeyName(k.IsPrimary, keys.IndexOf(k)); }
            else { indexName = k.Name; }
            indexName = MakeIndexNameUnique(indexName);
            InitIndex(indexName, keyDefinition, true, false);
          }
        }
      }
      // create FK indexes
      foreach (ForeignKey fk in foreignKeys) {
        IndexVector indexDefinition = ParseHierarchicalIndexSpec(fk.IndexSpecification);
        // A foreign key only needs some index over its columns; an existing one is reused.
        if (FindIndexForDefinition(indexDefinition, false, false, false) == null) {
          string indexName = "sys_FK" + fk.Name;
          indexName = MakeIndexNameUnique(indexName);
          InitIndex(indexName, indexDefinition, false, false);
        }
      }
      // create recordid and indication indexes
      if (recordIdColDef != null) {
        if ((string.IsNullOrEmpty(recordIdColDef.Indication) == false)) {
          IndexVector vector = ParseHierarchicalIndexSpec(recordIdColDef.Indication);
          Index index = FindIndexForDefinition(vector, true, false, false);
          // The indication index is unique only when the record-id column has the Extra option.
          if (index == null) { InitIndex(MakeIndexNameUnique("sys_Id"), vector, (recordIdColDef.Options & ColumnOptions.Extra) == ColumnOptions.Extra, false); }
        }
        IndexVector autoIncIndexDefinition = new IndexVector();
        autoIncIndexDefinition.AddLevel((Int16)recordIdColDef.ColumnIndex, recordIdColDef.ColumnType,
            (Int16)recordIdColDef.BufferSize, false);
        Index recordIdIndex = FindIndexForDefinition(autoIncIndexDefinition, true, false, false);
        if (recordIdIndex == null) {
          recordIdIndex = InitIndex(MakeIndexNameUnique("sys_Inr"), autoIncIndexDefinition, false, false);
        }
      }
      // create link indexes
      int idxCtr = 0;
      // idxCtr counts every link column without the undef flag, whether or not its index already
      // exists, so the names sys_In1, sys_In2 and so on follow the order of those columns.
      foreach (ColumnDefinition col in ColumnDefinitions) {
        if (col.ColumnType == TurboDBType.Link && !col.HasUndefFlag) {
          ++idxCtr;
          IndexVector linkIndexDefinition = new IndexVector();
          linkIndexDefinition.AddLevel((Int16)col.ColumnIndex, TurboDBType.Link, (Int16)col.BufferSize, false);
          Index linkIndex = FindIndexForDefinition(linkIndexDefinition, true, false, false);
          if (linkIndex == null) {
            linkIndex = InitIndex(MakeIndexNameUnique(String.Format("sys_In{0}", idxCtr)), linkIndexDefinition, false, false);
          }
        }
      }
    }

    /// <summary>
    /// Returns encryption.Clone() for the memo and blob storages, or null for an unencrypted table,
    /// so those storages use no encryption.
    /// </summary>
    internal override Encryption CreateEncryption() {
      if (encryption == null) { return null; }
      else { return encryption.Clone(); }
    }

    /// <summary>
    /// Opens an index at most once. Open returns true and Defect returns false without retrying. A
    /// closed index gets its storage, its parsed and prepared definition, and an accessor added to
    /// indexAccessors. Any failure is logged and recorded on the index with SetLost instead of
    /// thrown, so one damaged index does not stop the table from opening; Check reports it later.
    /// </summary>
    internal override bool TryOpenIndex(Index index) {
      AssertOpen();
      switch (index.State) {
      case IndexState.Open:
        return true;
      case IndexState.Defect:
        return false;
      case IndexState.Closed:
        try {
          Storage indexStorage = storage.Tablespace.GetStorage(CalcIndexFileName(index), null, index.InMemory);
          index.Open(indexStorage);
          index.Definition.Parse(catalogServices.GetParser());
          index.Definition.Prepare(ColumnDefinitions, recordFields, catalogServices);
          IndexAccessor acc = CreateIndexAccessor(index);
          indexAccessors.Add(acc);
          return true;
        }
        catch (Exception ex) {
          Log.LogError(@"Cannot open index '{0}': {1}", index.Name, ex.Message);
          index.SetLost(ex);
          return false;
        }
      default:
        return false;
      }
    }

    /// <summary>
    /// Throwing form of TryOpenIndex, for callers that cannot go on without the index.
    /// </summary>
    internal override void EnsureIndexOpen(Index index) {
      if (!TryOpenIndex(index)) {
        throw new TurboDBException(@"Index '{0}' is defect", null, index.Name);
      }
    }

    /// <summary>
    /// A foreign key that failed setup before rethrows the exception it stored; otherwise
    /// catalogServices sets it up.
    /// </summary>
    internal override void EnsureForeignKeyOpen(ForeignKey foreignKey) {
      if (!foreignKey.IsValid) {
        if (foreignKey.SetupException != null) {
          throw foreignKey.SetupException;
        }
        else {
          this.catalogServices.SetupForeignKey(this, foreignKey);
        }
      }
    }

    /// <summary>
    /// Links are set up on first use, when no linked table is attached yet.
    /// </summary>
    internal override void EnsureLinkOpen(LinkColumnDefinition linkColumnDefinition) {
      if (linkColumnDefinition.LinkedTable == null) {
        this.catalogServices.SetupLink(this, linkColumnDefinition);
      }
    }

    /// <summary>
    /// Parses the check's condition text if it has not been parsed, then prepares it against this
    /// table's fields. Any failure is wrapped in a TurboDBException that names the constraint when
    /// it has a name.
    /// </summary>
    internal override void EnsureCheckOpen(CheckConstraint check) {
      if (check.SearchCondition == null || !check.SearchCondition.IsPrepared) {
        try {
          if (check.SearchCondition == null) {
            SqlParser parser = catalogServices.GetParser();
            parser.InitParsing(check.SearchConditionText);
            check.SetSearchCondition(parser.ParseSearchCondition());
          }
          check.SearchCondition.Prepare(this.recordFields, null, this.catalogServices.SessionServices);
        } catch (Exception ex) {
          throw new TurboDBException(
            (check.Name == null ? "The constraint is invalid: {1}." : "The constraint '{0}' is invalid: '{1}'."),
            ex, check.Name, check.SearchConditionText);
        }
      }
    }

    /// <summary>
    /// Disposes and removes the accessor if the index has one, then closes the index itself, so the
    /// index can be closed whether it was opened or not.
    /// </summary>
    internal void CloseIndex(Index index) {
      IndexAccessor accessorToClose = FindIndexAccessor(index);
      if (accessorToClose != null) {
        accessorToClose.Dispose();
        indexAccessors.Remove(accessorToClose);
      }
      index.Close();
    }



    #endregion
    #region transaction support

    /// <summary>
    /// Commits the memo and blob storages, the row storage, and each open index. For a fulltext
    /// index it also commits the dictionary, but only while the dictionary table still holds a
    /// storage.
    /// </summary>
    internal override void CommitChanges() {
      AssertOpen();
      if (memoFile != null) { memoFile.CommitChanges(); }
      if (blobFile != null) { blobFile.CommitChanges(); }
      storage.CommitChanges();
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        if (idxAccessor.Index.State == IndexState.Open) {
          idxAccessor.Index.CommitChanges();
          if (idxAccessor.Index.IsFulltext) {
            if (((BaseTable)((FulltextIndex)idxAccessor).Dictionary).storage != null) {
              ((FulltextIndex)idxAccessor).Dictionary.CommitChanges();
            }
          }
        }
      }
    }

    /// <summary>
    /// Rolls back the uncommitted changes of the memo, blob, row and open index storages. Unlike
    /// CommitChanges it does not assert that the table is open.
    /// </summary>
    internal override void DiscardChanges() {
      if (memoFile != null) { memoFile.RevertChanges(); }
      if (blobFile != null) { blobFile.RevertChanges(); }
      storage.DiscardChanges();
      foreach (Index idx in Indexes) {
        if (idx.State == IndexState.Open) { idx.DiscardChanges(); }
      }
    }

    #endregion
    #region helper methods

    /// <summary>
    /// Temporary tables live in the catalog's temp tablespace; every storage of this table is
    /// created and looked up through this property.
    /// </summary>
    protected Tablespace Tablespace {
      get {
        if (this.temporary == false) {
          return this.catalogServices.Tablespace;
        }
        else {
          return this.catalogServices.TempTablespace;
        }
      }
    }

    /// <summary>
    /// Hands the table's record encryption to the base class, or null when the table is
    /// unencrypted.
    /// </summary>
    protected override Encryption Crypter {
      get { return encryption; }
    }

    /// <summary>
    /// Matches by reference, not by name, and returns null when the index has no open accessor.
    /// </summary>
    protected IndexAccessor FindIndexAccessor(Index index) {
      IndexAccessor res = null;
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        if (object.ReferenceEquals(idxAccessor.Index, index)) {
          res = idxAccessor;
          break;
        }
      }
      return res;
    }

    /// <summary>
    /// Opens the row storage, reads the level-5 header with the password, opens the memo and blob
    /// storages the columns need, and opens the indexes. The order matters: the persisted indexes
    /// are opened first, InitSystemIndexes then adds missing system indexes, and a second pass
    /// opens those. After that the record-id accessors and the keys are linked to their indexes. If
    /// anything throws, the storage and both page sites are disposed so the table stays closed.
    /// </summary>
    protected override void InternalOpen(string password) {
      storage = Tablespace.GetStorage(FilePath, null);
      if (storage == null) { throw new TurboDBException(string.Format("Table '{0}' not found in database '{1}'.", name, Tablespace.FileName)); }
      headerPage = new PageSite(storage);
      workPage = new PageSite(storage);
      headerPage.LoadPage(0);
      try { 
        ReadHeaderV5(name, password);
        // open memo file if needed
        foreach (ColumnDefinition col in ColumnDefinitions) {
          if (col.Domain.BaseType == TurboDBType.Memo) {
            memoFile = new MemoFile();
            Storage memoStorage = storage.Tablespace.GetStorage(CalcMemoPath(), CreateEncryption());
            memoFile.Open(memoStorage);
            break;
          }
        }
        // open blob file if needed
        foreach (ColumnDefinition col in ColumnDefinitions) {
          if ((col.Domain.BaseType == TurboDBType.Blob) || (col.Domain.BaseType == TurboDBType.WideMemo)) {
            blobFile = new BlobFile();
            Storage blobStorage = storage.Tablespace.GetStorage(CalcBlobPath(), CreateEncryption());
            blobFile.Open(blobStorage);
            break;
          }
        }
        CreateRecordBuffer();
        // The state is set to Open before the indexes are opened below, because opening and
        // rebuilding an index go through methods that require an open table.
        state = TableState.Open;
        // read index definitions ...
        foreach (Index index in Indexes) { TryOpenIndex(index); }
        // try to create indexes on parsing
        InitSystemIndexes();
        // ... and try to open indexes again
        foreach (Index index in Indexes) { TryOpenIndex(index); }
        // recordIdIndex is the plain index on the record-id column; indicationIndex falls back to
        // it when the column has no indication.
        if (recordIdColDef != null) {
          IndexVector recordIdVector = new IndexVector();
          recordIdVector.AddLevel((Int16)recordIdColDef.ColumnIndex, recordIdColDef.ColumnType, (Int16)recordIdColDef.BufferSize, false);
          Index index = FindIndexForDefinition(recordIdVector, true, false, true);
          recordIdIndex = FindIndexAccessor(index);
          if ((recordIdColDef.Indication != "")) {
            recordIdVector = ParseHierarchicalIndexSpec(recordIdColDef.Indication);
            index = FindIndexForDefinition(recordIdVector, true, false, true);
            indicationIndex = FindIndexAccessor(index);
          }
          else { indicationIndex = recordIdIndex; }
        }
        foreach (Key key in keys) {
          IndexVector vector = ParseHierarchicalIndexSpec(GetKeyColumnNames(key));
          key.Index = FindIndexForDefinition(vector, false, false, true);
        }
        // The record-id column gets an implicit key, added only when an equal key does not already
        // exist.
        if (RecordIdColDef != null) {
          Key recordedIdKey = new Key(false);
          recordedIdKey.Name = CreateKeyName(recordedIdKey.IsPrimary, KeyCount + 1);
          recordedIdKey.AddColumn(RecordIdColDef.ColumnIndex);
          if (keys.FindKey(recordedIdKey) == null) { AddKey(recordedIdKey); }
        }
        // Each unique vector index is also presented as a key, so a unique index created with
        // CreateIndex shows up among the keys after the next open.
        foreach (Index idx in Indexes) {
          if (idx.IsUnique && (idx.Definition is IndexVector)) {
            Key key = new Key(false);
            key.Name = CreateKeyName(key.IsPrimary, KeyCount + 1);
            for (int j = 0; j < ((IndexVector)(idx.Definition)).Length; ++j) { key.AddColumn(((IndexVector)(idx.Definition)).GetColumnIndex(j)); }
            if (keys.FindKey(key) == null) { AddKey(key); }
          }
        }
        // check indexes
        string pattern = (Path.GetFileNameWithoutExtension(name) + @"!sys_*.i*").GetRegExForFilePattern();
        // Scans the tablespace directory for system index files of this table, such as
        // "Orders!sys_In1.ind", and deletes those no current index uses. If a file cannot be
        // deleted, an index object is built for it and an open is tried, but that object is not
        // added to Indexes.
        int entryIndex = Tablespace.RootDirectory.FindRegEx(pattern, -1);
        while (entryIndex >= 0) {
          DirectoryEntry entry;
          Tablespace.RootDirectory.GetEntry(entryIndex, out entry);
          string indexName;
          bool isFulltext;
          AnalyzeIndexExtendedName(ExtractIndexExtendedName(entry.name), out indexName, out isFulltext);
          // delete unused index file
          if (GetIndex(indexName) == null) {
            try {
              this.Tablespace.DeleteStorage(entry.name);
            }
            catch (TurboDBException) {
              Index index = new Index(indexName, isFulltext, false);
              TryOpenIndex(index);
            }
          }

          entryIndex = Tablespace.RootDirectory.FindRegEx(pattern, entryIndex);
        }
      }
      catch (Exception) {
        // Disposing storage and both page sites on failure leaves headerPage null, so IsOpen is
        // false and a later Close does not run DoClose.
        storage.Dispose(); storage = null;
        workPage.Dispose(); workPage = null;
        headerPage.Dispose(); headerPage = null;
        throw;
      }
    }

    /// <summary>
    /// Reads the level-4 header from page 0. Offsets: tag at 0, level at 4, 4 skipped bytes, record
    /// count at 10, record size at 14 (ignored), column count at 16, capacity at 18, then the index
    /// list at 22. The list holds a count and 50 slots of 45 bytes. After it come the column
    /// entries, a name, a password-like string, enum values, expressions, keys, checks, foreign
    /// keys and, with a record-id column, the next auto-increment value. fileOffset ends where the
    /// header ends.
    /// </summary>
    protected void ReadHeaderV4() {
      int pos = 0;
      int tag = headerPage.GetInt32(pos);
      pos += 4;
      if (tag != tdbFileTag) { throw new TurboDBException("Table is not a valid TurboDB table or has level 1"); }
      TableLevel = headerPage.GetInt16(pos);
      if (TableLevel < 4) { throw new TurboDBException("Table is of level older than 4"); }
      pos += 2;
      pos += 4;
      recordCountOffset = pos;
      recordCount = headerPage.GetInt32(pos);
      pos += 4;
      headerPage.GetInt16(pos); // read recordSize
      pos += 2;
      int colCount = headerPage.GetInt16(pos);
      pos += 2;
      capacity = headerPage.GetInt32(pos);
      pos += 4;
      indexesOffset = pos;
      short indexCount = headerPage.GetInt16(pos);
      pos += 2;
      for (int i = 0; i < indexCount; ++i) {
        string indexName;
        bool isFulltext;
        AnalyzeIndexExtendedName(headerPage.GetBPAnsiString(pos), out indexName, out isFulltext);
        pos += 45;
        this.Indexes.Add(new Index(indexName, isFulltext, false));
      }
      // The index list always takes 50 slots, so unused slots are skipped to reach the columns.
      pos += (50 - indexCount) * 45;
      for (int i = 0; i < colCount; ++i) {
        string colName = headerPage.GetWPAnsiString(pos);
        pos += 2 + colName.Length;
        // The stored size is one less than the buffer size, so one is added back.
        int colSize = headerPage.GetInt16(pos) + 1;
        pos += 2;
        TurboDBType colType;
        try {
          colType = Index.DecodeColumnType(headerPage.GetByte(ref pos));
        }
        catch (System.Exception ) {
          throw new TurboDBException(string.Format("Unexpected column type found in file for table '{0}'. The file is either not valid or contains unsupported features", this.Name));
        }
        ColumnOptions options = (ColumnOptions)headerPage.GetInt32(pos);
        pos += 4;
        // A column with the undef flag becomes Extra when its type allows that flag, and Nullable
        // otherwise.
        if ((options & ColumnOptions.HasUndefFlag) == ColumnOptions.HasUndefFlag) {
          if (ColumnDefinition.CanHaveExtraFlag(colType)) {
            options = (options & ~ColumnOptions.Nullable) | ColumnOptions.Extra;
          }
          else {
            options = options | ColumnOptions.Nullable;
          }
        }
        ColumnDefinition col;
        switch (colType) {
        case TurboDBType.String: {
            int maxLength = colSize;
            if ((options & ColumnOptions.HasUndefFlag) == ColumnOptions.HasUndefFlag) { maxLength--; }
            // The buffer holds the text plus a length prefix of one byte, or two above 257, and
            // one more byte with the undef flag. A 41-byte buffer gives 40 characters, and a
            // 300-byte buffer gives 298.
            if (maxLength > 257) {
              maxLength = maxLength - 2;
            }
            else {
              maxLength = maxLength - 1;
            }
            col = new StringColumnDefinition(colName, colType, options, maxLength);
            break;
          }
        case TurboDBType.WideString: {
            int maxLength = colSize;
            if ((options & ColumnOptions.HasUndefFlag) == ColumnOptions.HasUndefFlag) { maxLength--; }
            // Wide strings take two bytes per character plus one two-byte slot, so a 42-byte
            // buffer gives 20 characters.
            maxLength = (maxLength / 2) - 1;
            col = new StringColumnDefinition(colName, colType, options, maxLength);
            break;
          }
        case TurboDBType.SmallInt:
        case TurboDBType.Byte:
        case TurboDBType.Boolean:
        case TurboDBType.Date:
        case TurboDBType.Memo:
        case TurboDBType.Blob:
        case TurboDBType.Integer:
        case TurboDBType.DateTime:
        case TurboDBType.WideMemo:
        case TurboDBType.LargeInt:
        case TurboDBType.Guid: {
            col = new SimpleColumnDefinition(colName, colType, options);
            break;
          }
        case TurboDBType.Float: {
            byte precision = (byte)(headerPage.GetInt16(pos));
            pos += 2;
            col = new FloatColumnDefinition(colName, precision, options);
            break;
          }
        case TurboDBType.Time: {
            byte precision = (byte)(headerPage.GetInt16(pos));
            pos += 2;
            col = new TimeColumnDefinition(colName, precision, options);
            break;
          }
        case TurboDBType.Enum: {
            int enumCount = headerPage.GetInt16(pos);
            pos += 2;
            col = new EnumColumnDefinition(colName, null, options);
            break;
          }
        case TurboDBType.AutoInc: {
            col = new AutoIncColumnDefinition(colName, options, null);
            recordIdColDef = (AutoIncColumnDefinition)col;
            break;
          }
        case TurboDBType.Link:
        case TurboDBType.Relation: {
            string tableName = headerPage.GetWPAnsiString(pos);
            pos += 2 + tableName.Length;
            int loc = colName.IndexOf('(');
            if (loc >= 0) { colName = colName.Substring(0, loc); }
            col = new LinkColumnDefinition(colName, colType, options, tableName);
            break;
          }
        default: {
            throw new TurboDBException(string.Format("Unexpected column type found in file for table '{0}'. The file is either not valid or contains unsupported features", this.Name));
          }
        }
        // Columns are packed with no gaps: sizes 4 and 41 put the first column at 0, the second at
        // 4, and the next at 45.
        if (i <= 0) { col.SetBufferPos(0); }
        else { col.SetBufferPos(ColumnDefinitions[i - 1].BufferPos + ColumnDefinitions[i - 1].BufferSize); }
        ColumnDefinitions.Add(col);
      }
      // A name of 10 characters plus its length byte, 11 bytes in all; the value is not used.
      string name = headerPage.GetBPAnsiString(pos);
      pos += 11;
      string password = headerPage.GetWPUTF16String(pos);
      pos += 2 + password.Length * 2;
      // read Enum values
      for (int colIdx = 0; colIdx < ColumnCount; colIdx++) {
        if (this[colIdx].ColumnType == TurboDBType.Enum) {
          string[] enumValues = new string[((EnumColumnDefinition)ColumnDefinitions[colIdx]).EnumValueCount];
          for (int valIdx = 0; valIdx < ((EnumColumnDefinition)ColumnDefinitions[colIdx]).EnumValueCount; valIdx++) {
            enumValues[valIdx] = headerPage.GetBPAnsiString(pos);
            pos += 21;
          }
        }
      }
      // Read expressions
      int exprCount = headerPage.GetInt16(pos);
      pos += 2;
      for (int i = 0; i < exprCount; ++i) {
        int nr = headerPage.GetInt16(pos);
        pos += 2;
        string expr = headerPage.GetWPUTF16String(pos);
        pos += 2 + expr.Length * 2;
        // Expression numbers in the file are 1-based column numbers, so 1 refers to
        // ColumnDefinitions[0].
        ColumnDefinitions[nr - 1].SetExpressionText(expr);
      }
      // check for builtin ranges
      foreach (ColumnDefinition col in ColumnDefinitions) {
        if ((col.Options & ColumnOptions.HasRange) == ColumnOptions.HasRange) {
          throw new TurboDBException("Cannot open tables with built-in range checks");
        }
      }
      // Read Keys
      int numKeys = headerPage.GetInt16(pos);
      pos += 2;
      for (int i = 0; i < numKeys; ++i) {
        bool isPrimary = (headerPage.GetByteBool(ref pos));
        string keyName = headerPage.GetWPAnsiString(ref pos);
        string keyCols = headerPage.GetWPAnsiString(ref pos);
        Key key = new Key(isPrimary);
        int keyColNr = 0;
        while (StringExtensions.SplitSeparatedList(keyCols, ',', ref keyColNr, out keyName)) {
          // A leading '$' on a key column name is dropped before the column lookup.
          if (keyName.StartsWith("$")) { keyName = keyName.Remove(0, 1); }
          ColumnDefinition colDef = ColumnDefinitions.FindColumn(keyName);
          if (colDef == null) {
            throw new TurboDBException("The table contains an invalid column in a key definition: '{0}'", null, keyName);
          }
          key.AddColumn(colDef.ColumnIndex);
        }
        keys.Add(key);
      }
      // Read Checks
      int numChecks = headerPage.GetInt16(pos);
      pos += 2;
      for (int i = 0; i < numChecks; ++i) {
        string checkName = headerPage.GetWPAnsiString(pos);
        pos += 2 + checkName.Length;
        if (checkName == String.Empty) { checkName = null; }
        string text = headerPage.GetWPUTF16String(pos);
        pos += 2 + text.Length * 2;
        checks.Add(new CheckConstraint(checkName, text));
      }
      // parse foreign keys
      int fkCount = headerPage.GetInt16(pos);
      pos += 2;
      for (int i = 0; i < fkCount; ++i) {
        string fkName = headerPage.GetWPAnsiString(pos);
        pos += 2 + fkName.Length;
        string pTableName = headerPage.GetWPAnsiString(pos);
        pos += 2 + pTableName.Length;
        string pIdxSpec = headerPage.GetWPUTF16String(pos);
        pos += 2 + pIdxSpec.Length * 2;
        string idxSpec = headerPage.GetWPUTF16String(pos);
        pos += 2 + idxSpec.Length * 2;
        // Three action bytes follow a foreign key entry: the first is overwritten, the second is
        // used as the update action, the third as the delete action. WriteHeaderV4 writes them in
        // the same three-byte form.
        byte action = (byte)(headerPage.GetByte(ref pos));
        action = (byte)(headerPage.GetByte(ref pos));
        ForeignKey.Action fkUpdate = (ForeignKey.Action)action;
        action = (byte)(headerPage.GetByte(ref pos));
        ForeignKey.Action fkDelete = (ForeignKey.Action)action;
        foreignKeys.Add(new ForeignKey(fkName, idxSpec, pTableName, pIdxSpec, fkUpdate, fkDelete));
      }
      // For a record-id column an index vector precedes the next auto-increment value, whose
      // position becomes nextAutoIncOffset.
      if (RecordIdColDef != null) {
        IndexVector autoincCaption = new IndexVector();
        autoincCaption.Read(headerPage, ref pos);  // the AutoInc column
        nextAutoIncOffset = pos;
        pos += 4;
      }
      fileOffset = pos;
    }

    /// <summary>
    /// Reads the level-5 header. The plain part holds tag, level, algorithm byte, record count,
    /// next auto-increment value and a list of 50 index slots of 90 bytes. A length field follows,
    /// and then a possibly encrypted block with the column, key, check and foreign-key definitions.
    /// Records start right after that block.
    /// </summary>
    protected void ReadHeaderV5(string tableName, string password) {
      int pos = 0;
      int tag = headerPage.GetInt32(pos);
      pos += 4;
      if (tag != tdbFileTag) { throw new TurboDBException("Table is not a valid TurboDB table or has level 1"); }
      TableLevel = headerPage.GetInt16(pos);
      pos += 2;
      if (TableLevel < 5) {
        throw new TurboDBException("Cannot work with tables lower than table level 5. Use TurboDBViewer to increase the table level");
      }
      byte algo = headerPage.GetByte(pos);
      ++pos; // encryption
      // Only algorithm bytes 0, 1, 4 and 6 are accepted; any other value is rejected.
      if (algo > 1 && algo != 4 && algo != 6) {
        throw new TurboDBException(@"Table '{0}' employs an unsupported encryption method.", null, tableName);
      }
      recordCountOffset = pos;
      recordCount = headerPage.GetInt32(pos);
      // The record count and the auto-increment value each take 8 bytes, matching the pairs of
      // Int32 values WriteHeaderV5 writes. That gives recordCountOffset 7, nextAutoIncOffset 15
      // and indexesOffset 23.
      pos += 8; // record count
      nextAutoIncOffset = pos;
      pos += 8; // auto inc value
      indexesOffset = pos;
      short indexCount = headerPage.GetInt16(pos);
      pos += 2;
      // More than 50 indexes cannot fit into the fixed slots, so such a count marks the header as
      // corrupt.
      if ((indexCount < 0) || (indexCount > 50)) {
        throw new TurboDBStorageException("The table '{0}' is corrupt.", null, tableName);
      }
      for (int i = 0; i < indexCount; ++i) {
        string indexName;
        bool isFulltext;
        AnalyzeIndexExtendedName(headerPage.GetWPUTF16String(pos), out indexName, out isFulltext);
        pos += 90;
        this.Indexes.Add(new Index(indexName, isFulltext, false));
      }
      pos += (50 - indexCount) * 90;
      int encryptedHeaderSize = headerPage.GetInt32(pos);
      pos += 4;
      // The block must end on an 8192-byte boundary. With the index list at 23, the length field
      // at 4525 and the block at 4529, a size of 11855 gives 16384.
      if ((encryptedHeaderSize <= 0) || ((pos + (long)encryptedHeaderSize) % 8192 != 0)) {
        throw new TurboDBStorageException("The table '{0}' is corrupt.", null, tableName);
      }
      byte[] header = new byte[encryptedHeaderSize];
      headerPage.Read(pos, header, 0, encryptedHeaderSize);
      fileOffset = pos + encryptedHeaderSize;
      // The password is needed here: the encryption built from it decrypts the definition block,
      // and the same instance then serves record reads and writes.
      encryption = Encryption.CreateEncryption((EncryptionAlgorithm)algo, password);
      if (encryption != null) {
        encryption.Decrypt(header, 0, (UInt16)encryptedHeaderSize);
      }
      int dataPos = 0;
      char[] check = new char[41];
      Buffers.GetChars(header, 0, ref dataPos, check, 0, 41);
      // The 41 characters are the 16-bit length prefix written by WriteHeaderV5, whose value 40 is
      // the code of '(', followed by its 40 random characters. So check[8], check[25] and
      // check[38] are the 't', 'd' and 'b' placed at 7, 24 and 37. A wrong password decrypts to
      // other characters and raises the encryption exception.
      if ((check[0] != '(') || (check[8] != 't') || (check[25] != 'd') || (check[38] != 'b')) { throw new TurboDBEncryptionException(tableName); }
      string line = Buffers.GetWPUTF16String(header, 0, ref dataPos);
      // The first string is padded with zero characters up to 40, so the remainder is skipped.
      dataPos += (40 - line.Length) * 2;
      line = Buffers.GetWPUTF16String(header, 0, ref dataPos);
      // In write order these are the second string, the capacity, a skipped increment, the record
      // size (read as preallocation), a skipped Int16, and the record-id indication, which
      // WriteHeaderV5 follows with one extra byte when it is non-empty.
      int caption = Buffers.GetInt32(header, 0, ref dataPos);
      dataPos += 4;
      Int16 preallocation = Buffers.GetInt16(header, 0, ref dataPos);
      dataPos += 2;
      string pass = Buffers.GetWPUTF16String(header, 0, ref dataPos);
      if (pass.Length > 0) {
        byte b = Buffers.GetByte(header, 0, ref dataPos);
      }
      Int16 colCount = Buffers.GetInt16(header, 0, ref dataPos);
      // These range checks catch a block that decrypted to nonsense; 1000 columns is also the
      // MaxColumnCount limit.
      if ((colCount <= 0) || (colCount > 1000) || (preallocation <= 0) || (preallocation > Int16.MaxValue) || (caption <= 0)) {
        throw new TurboDBStorageException("The table '{0}' is corrupt.", null, tableName);
      }
      for (short i = 0; i < colCount; ++i) {
        TurboDBType colType;
        try {
          colType = Index.DecodeColumnType(Buffers.GetByte(header, 0, ref dataPos));
        }
        catch (System.Exception ) {
          throw new TurboDBException(string.Format("Unexpected column type found in file for table '{0}'. The file is either not valid or contains unsupported features", this.Name));
        }
        string colName = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        ColumnOptions options = (ColumnOptions)Buffers.GetInt32(header, 0, ref dataPos);
        // The stored buffer size is skipped; buffer sizes come from the column definitions built
        // below.
        Buffers.GetInt16(header, 0, ref dataPos);
        string expression = Buffers.GetWPUTF16String(header, 0, ref dataPos);

        ColumnDefinition col;
        switch (colType) {
        case TurboDBType.String:
        case TurboDBType.WideString: {
            Buffers.GetWPUTF16String(header, 0, ref dataPos);
            int maxLength = Buffers.GetInt16(header, 0, ref dataPos);
            col = new StringColumnDefinition(colName, colType, options, maxLength);
            break;
          }
        case TurboDBType.Memo:
        case TurboDBType.WideMemo: {
            Buffers.GetWPUTF16String(header, 0, ref dataPos);
            col = new SimpleColumnDefinition(colName, colType, options);
            break;
          }
        case TurboDBType.SmallInt:
        case TurboDBType.Byte:
        case TurboDBType.Boolean:
        case TurboDBType.Date:
        case TurboDBType.Blob:
        case TurboDBType.Integer:
        case TurboDBType.DateTime:
        case TurboDBType.LargeInt:
        case TurboDBType.Guid: {
            col = new SimpleColumnDefinition(colName, colType, options);
            break;
          }
        case TurboDBType.Float: {
            Int16 precision = (Int16)Buffers.GetByte(header, 0, ref dataPos);
            col = new FloatColumnDefinition(colName, (byte)precision, options);
            break;
          }
        case TurboDBType.Time: {
            Int16 precision = (Int16)Buffers.GetByte(header, 0, ref dataPos);
            col = new TimeColumnDefinition(colName, (byte)precision, options);
            break;
          }
        case TurboDBType.Enum: {
            string values = Buffers.GetWPUTF16String(header, 0, ref dataPos);
            col = new EnumColumnDefinition(colName, values.Split(new char[] { '\n' }), options);
            break;
          }
        case TurboDBType.AutoInc: {
            col = new AutoIncColumnDefinition(colName, options, pass);
            recordIdColDef = (AutoIncColumnDefinition)col;
            break;
          }
        case TurboDBType.Link:
        case TurboDBType.Relation: {
            string tableSpec = Buffers.GetWPUTF16String(header, 0, ref dataPos);
            col = new LinkColumnDefinition(colName, colType, options, tableSpec);
            break;
          }
        default: {
            throw new TurboDBException(string.Format("Unexpected column type found in file for table '{0}'. The file is either not valid or contains unsupported features", this.Name));
          }
        }
        if (String.IsNullOrEmpty(expression) == false) {
          col.SetExpressionText(expression);
        }
        // Buffer positions are recomputed by packing the columns in order, as in ReadHeaderV4.
        if (i <= 0) { col.SetBufferPos(0); }
        else { col.SetBufferPos(ColumnDefinitions[i - 1].BufferPos + ColumnDefinitions[i - 1].BufferSize); }
        ColumnDefinitions.Add(col);
      }
      // Read Keys
      keys.Clear();
      // Keys, checks and foreign keys are cleared first so they are replaced, not appended to, by
      // the header's content.
      int numKeys = Buffers.GetInt16(header, 0, ref dataPos);
      for (int i = 0; i < numKeys; ++i) {
        bool isPrimary = (Buffers.GetByte(header, 0, ref dataPos) != 0);
        string keyName = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        string keyCols = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        Key key = new Key(isPrimary);
        key.Name = keyName;
        int keyColNr = 0;
        while (StringExtensions.SplitSeparatedList(keyCols, ',', ref keyColNr, out keyName)) {
          ColumnDefinition colDef = ColumnDefinitions.FindColumn(keyName);
          if (colDef == null) {
            throw new TurboDBException("The table contains an invalid column in a key definition: '{0}'", null, keyName);
          }
          key.AddColumn(colDef.ColumnIndex);
        }
        AddKey(key);
      }
      // Read Checks
      checks.Clear();
      int numChecks = Buffers.GetInt16(header, 0, ref dataPos);
      for (int i = 0; i < numChecks; ++i) {
        string checkName = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        if (checkName == String.Empty) { checkName = null; }
        string expr = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        Buffers.GetWPUTF16String(header, 0, ref dataPos);
        checks.Add(new CheckConstraint(checkName, expr));
      }
      // parse foreign keys
      foreignKeys.Clear();
      int fkCount = Buffers.GetInt16(header, 0, ref dataPos);
      for (int i = 0; i < fkCount; ++i) {
        string fkName = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        string idxSpec = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        string pTableName = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        string pIdxSpec = Buffers.GetWPUTF16String(header, 0, ref dataPos);
        ForeignKey.Action fkUpdate = (ForeignKey.Action)Buffers.GetByte(header, 0, ref dataPos);
        ForeignKey.Action fkDelete = (ForeignKey.Action)Buffers.GetByte(header, 0, ref dataPos);
        AddForeignKey(new ForeignKey(fkName, idxSpec, pTableName, pIdxSpec, fkUpdate, fkDelete));
      }
    }

    /// <summary>
    /// Writes the level-4 layout that ReadHeaderV4 reads, field by field in the same order,
    /// starting at offset 0 of the header page. Index slots are 45 bytes, and column sizes are
    /// stored minus one.
    /// </summary>
    protected void WriteHeaderV4() {
      int pos = 0;
      headerPage.SetInt32(pos, tdbFileTag);
      pos += 4;
      headerPage.SetInt16(pos, TableLevel);
      pos += 2;
      headerPage.SetBPAnsiString(pos, "", 0);
      pos += 4;
      recordCountOffset = pos;
      headerPage.SetInt32(pos, recordCount);
      pos += 4;
      headerPage.SetInt16(pos, (short)RecordSize);
      pos += 2;
      headerPage.SetInt16(pos, (short)ColumnCount);
      pos += 2;
      headerPage.SetInt32(pos, capacity);
      pos += 4;
      indexesOffset = pos;
      pos += WriteIndexesV4();
      for (int i = 0; i < ColumnCount; i++) {
        headerPage.SetWPAnsiString(pos, ColumnDefinitions[i].Name, 128);
        pos += 2 + ColumnDefinitions[i].Name.Length;
        headerPage.SetInt16(pos, (short)(ColumnDefinitions[i].BufferSize - 1));
        pos += 2;
        headerPage.SetByte(pos, Index.EncodeColumnType(ColumnDefinitions[i].ColumnType));
        ++pos;
        headerPage.SetInt32(pos, (int)ColumnDefinitions[i].Options);
        pos += 4;
        switch (ColumnDefinitions[i].ColumnType) {
        case TurboDBType.AutoInc: break;
        case TurboDBType.Blob: break;
        case TurboDBType.Link:
        case TurboDBType.Relation:
          pos += headerPage.SetWPAnsiString(pos, "", 0);
          break;
        case TurboDBType.Float:
          pos += headerPage.SetInt16(pos, (Int16)((FloatColumnDefinition)ColumnDefinitions[i]).Precision);
          break;
        case TurboDBType.Time:
          pos += headerPage.SetInt16(pos, (Int16)((TimeColumnDefinition)ColumnDefinitions[i]).Precision);
          break;
        case TurboDBType.Enum:
          pos += headerPage.SetInt16(pos, ((EnumColumnDefinition)ColumnDefinitions[i]).EnumValueCount);
          break;
        }
      }
      string fakeName = "";
      // A fixed 40-character string is written in the password position, with the characters at 7
      // and 31 replaced by RecordSize and ColumnCount.
      StringBuilder password = new StringBuilder(@"1234567890!""§$%&/()=1234567890!""§$%&/()=");
      password[7] = (char)RecordSize;
      password[31] = (char)ColumnCount;
      headerPage.SetBPAnsiString(pos, fakeName, 10);
      pos += 11;
      headerPage.SetWPUTF16String(pos, password.ToString(), password.Length);
      pos += 2 + 2 * password.Length;
      // save enum values
      foreach (ColumnDefinition col in ColumnDefinitions) {
        if (col is EnumColumnDefinition) {
          EnumColumnDefinition colEnum = (EnumColumnDefinition)col;
          for (int valIdx = 0; valIdx < colEnum.EnumValueCount; valIdx++) {
            headerPage.SetBPAnsiString(pos, colEnum.GetEnumValue(valIdx), 20);
            pos += 21;
          }
        }
      }
      // save expressions
      Int16 exprCount = 0;
      foreach (ColumnDefinition col in ColumnDefinitions) {
        if (col.Expression != null) { ++exprCount; }
      }
      headerPage.SetInt16(pos, exprCount);
      pos += 2;
      foreach (ColumnDefinition col in ColumnDefinitions) {
        if (col.Expression != null) {
          // Column numbers are written 1-based, which ReadHeaderV4 turns back by subtracting one.
          pos += headerPage.SetInt16(pos, (Int16)(col.ColumnIndex + 1));
          pos += headerPage.SetWPUTF16String(pos, ('@' + col.ExpressionText), Int32.MaxValue);
        }
      }
      // check for builtin ranges
      foreach (ColumnDefinition col in ColumnDefinitions) {
        // Built-in range columns get a pair of doubles; ReadHeaderV4 refuses tables that have such
        // columns.
        if ((col.Options & ColumnOptions.HasRange) == ColumnOptions.HasRange) {
          headerPage.SetDouble(pos, Double.MinValue);
          pos += 8;
          headerPage.SetDouble(pos, Double.MaxValue);
          pos += 8;
        }
      }
      // save Keys
      Int16 numKeys = (Int16)KeyCount;
      pos += headerPage.SetInt16(pos, numKeys);
      foreach (Key key in keys) {
        pos += headerPage.SetByte(pos, (byte)(key.IsPrimary == true ? 1 : 0));
        pos += headerPage.SetWPAnsiString(pos, key.Name, key.Name.Length);
        pos += headerPage.SetWPAnsiString(pos, GetKeyColumnNames(key), GetKeyColumnNames(key).Length);
      }
      // save checks
      Int16 numChecks = (Int16)checks.Count;
      headerPage.SetInt16(pos, numChecks);
      pos += 2;
      foreach (CheckConstraint cst in checks) {
        pos += headerPage.SetWPAnsiString(pos, cst.Name, Int32.MaxValue);
        pos += headerPage.SetWPUTF16String(pos, '@' + cst.SearchConditionText, Int32.MaxValue);
      }
      // save FKs
      Int16 fkCount = (Int16)foreignKeys.Count;
      pos += headerPage.SetInt16(pos, fkCount);
      foreach (ForeignKey fk in foreignKeys) {
        pos += headerPage.SetWPAnsiString(pos, fk.Name, fk.Name.Length);
        pos += headerPage.SetWPAnsiString(pos, fk.ParentTableName, fk.ParentTableName.Length);
        pos += headerPage.SetWPUTF16String(pos, fk.ParentIndexSpecification, fk.ParentIndexSpecification.Length);
        pos += headerPage.SetWPUTF16String(pos, fk.IndexSpecification, fk.IndexSpecification.Length);
        pos += headerPage.SetByte(pos, (byte)fk.UpdateAction);
        pos += headerPage.SetByte(pos, (byte)fk.UpdateAction);
        pos += headerPage.SetByte(pos, (byte)fk.DeleteAction);
      }

      // Either the definition of an index named "sys_id" or 50 zero bytes stands where
      // ReadHeaderV4 reads an index vector, followed by the next auto-increment value 1.
      if (RecordIdColDef != null) {
        Index tmpIdx = GetIndex("sys_id");
        if (tmpIdx == null) {
          byte[] nullCaption = new byte[50];
          for (int i = 0; i < nullCaption.Length; i++) { nullCaption[i] = (byte)0; }
          headerPage.Write(pos, nullCaption, 0, nullCaption.Length);
          pos += nullCaption.Length;
        }
        else {
          tmpIdx.Definition.Write(headerPage, false, ref pos);
        }
        headerPage.SetInt32(pos, 1);
        pos += 4;
      }
    }

    /// <summary>
    /// Writes a new level-5 header that ReadHeaderV5 can read. The plain part holds tag, level,
    /// algorithm byte, record count 0, next auto-increment value 1 and the index list. The column,
    /// key, check and foreign-key definitions go into a block that is padded to the next 8192-byte
    /// boundary and encrypted when the table has an encryption. The storage is committed at the
    /// end.
    /// </summary>
    protected void WriteHeaderV5() {
      int pos = 0;
      headerPage.SetInt32(pos, tdbFileTag);
      pos += 4;
      headerPage.SetInt16(pos, TableLevel);
      pos += 2;
      // Byte 1 marks an unencrypted table; otherwise the algorithm number of the encryption is
      // stored.
      headerPage.SetByte(pos, encryption == null ? (byte)1 : (byte)encryption.Algorithm);
      ++pos; // encryption type
      // Record count 0 and next auto-increment value 1, each written as two Int32 values to fill
      // the 8 bytes ReadHeaderV5 skips for each.
      headerPage.SetInt32(pos, 0);
      pos += 4;
      headerPage.SetInt32(pos, 0);
      pos += 4;
      headerPage.SetInt32(pos, 1);
      pos += 4;
      headerPage.SetInt32(pos, 0);
      pos += 4;
      indexesOffset = pos;
      pos += WriteIndexes();

      byte[] encryptedHeader = new byte[8192];
      int dataPos = 0;
      // The random test string, with its three fixed characters, is what ReadHeaderV5 checks after
      // decryption to detect a wrong password.
      StringBuilder test = new StringBuilder(StringExtensions.CalcRandomString(40, 40));
      test[7] = 't'; test[24] = 'd'; test[37] = 'b';
      Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, test.ToString(), Int32.MaxValue);
      string fakeName = "";
      Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fakeName, fakeName.Length);
      // The empty string is padded with zero characters to 40, the length ReadHeaderV5 skips.
      for (int i = fakeName.Length; i < 40; ++i) { Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (short)0); }
      string fakePassword = "";
      Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fakePassword, fakePassword.Length);
      Buffers.SetInt32(encryptedHeader, 0, ref dataPos, capacity);
      Buffers.SetInt32(encryptedHeader, 0, ref dataPos, 0); // default increment
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (short)RecordSize);
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (short)0);
      // The record-id indication is written in the slot ReadHeaderV5 reads into pass and passes to
      // AutoIncColumnDefinition; a non-empty value is followed by one byte.
      string autoInc = recordIdColDef == null ? null : recordIdColDef.Indication;
      if (autoInc == null) { autoInc = ""; }
      Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, autoInc, Int32.MaxValue);
      if (autoInc != "") {
        Buffers.SetByte(encryptedHeader, 0, ref dataPos, (byte)0);
      }
      // columns
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (Int16)ColumnCount);
      for (int i = 0; i < ColumnCount; i++) {
        // Before each column, key, check or foreign key, the buffer is grown so at least 4096
        // bytes are free past dataPos, which lets the fixed 8192-byte start hold definitions of
        // any length.
        Buffers.EnsureBufferSize(ref encryptedHeader, dataPos, 4096);
        Buffers.SetByte(encryptedHeader, 0, ref dataPos, Index.EncodeColumnType(ColumnDefinitions[i].ColumnType));
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, ColumnDefinitions[i].Name, Int32.MaxValue);
        Buffers.SetInt32(encryptedHeader, 0, ref dataPos, (int)ColumnDefinitions[i].Options);
        Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (Int16)ColumnDefinitions[i].BufferSize);
        string expr = ColumnDefinitions[i].ExpressionText;
        if (expr == null) { expr = string.Empty; }
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, expr, Int32.MaxValue);
        switch (ColumnDefinitions[i].ColumnType) {
        case TurboDBType.String:
        case TurboDBType.WideString:
          Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, "", Int32.MaxValue);
          Buffers.SetInt16(encryptedHeader, 0, ref dataPos, (short)((StringColumnDefinition)ColumnDefinitions[i]).MaxLength);
          break;
        case TurboDBType.Memo:
        case TurboDBType.WideMemo:
          Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, "", Int32.MaxValue);
          break;
        case TurboDBType.Float:
          dataPos += Buffers.SetByte(encryptedHeader, dataPos, (Byte)((FloatColumnDefinition)ColumnDefinitions[i]).Precision);
          break;
        case TurboDBType.Time:
          Buffers.SetByte(encryptedHeader, 0, ref dataPos, ((TimeColumnDefinition)ColumnDefinitions[i]).Precision);
          break;
        case TurboDBType.Enum:
          Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, ((EnumColumnDefinition)ColumnDefinitions[i]).GetEnumStrings('\n'), Int32.MaxValue);
          break;
        case TurboDBType.Link:
        case TurboDBType.Relation:
          Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, ((LinkColumnDefinition)ColumnDefinitions[i]).LinkedTableName, Int32.MaxValue);
          break;
        }
      }
      // Keys
      Int16 numKeys = (Int16)KeyCount;
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, numKeys);
      foreach (Key key in keys) {
        Buffers.EnsureBufferSize(ref encryptedHeader, dataPos, 4096);
        Buffers.SetByte(encryptedHeader, 0, ref dataPos, (byte)(key.IsPrimary == true ? 1 : 0));
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, key.Name, key.Name.Length);
        string colNames = GetKeyColumnNames(key);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, colNames, colNames.Length);
      }
      // checks
      Int16 numChecks = (Int16)checks.Count;
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, numChecks);
      foreach (CheckConstraint cst in checks) {
        Buffers.EnsureBufferSize(ref encryptedHeader, dataPos, 4096);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, cst.Name == null ? "" : cst.Name, Int32.MaxValue);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, cst.SearchConditionText, Int32.MaxValue);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, "", Int32.MaxValue);
      }
      // foreign keys
      Int16 fkCount = (Int16)foreignKeys.Count;
      Buffers.SetInt16(encryptedHeader, 0, ref dataPos, fkCount);
      foreach (ForeignKey fk in foreignKeys) {
        Buffers.EnsureBufferSize(ref encryptedHeader, dataPos, 4096);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fk.Name, fk.Name.Length);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fk.IndexSpecification, fk.IndexSpecification.Length);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fk.ParentTableName, fk.ParentTableName.Length);
        Buffers.SetWPUTF16String(encryptedHeader, 0, ref dataPos, fk.ParentIndexSpecification, fk.ParentIndexSpecification.Length);
        Buffers.SetByte(encryptedHeader, 0, ref dataPos, (byte)fk.UpdateAction);
        Buffers.SetByte(encryptedHeader, 0, ref dataPos, (byte)fk.DeleteAction);
      }

      // Rounds up so the block ends on an 8192-byte boundary and leaves at least 4097 bytes of
      // padding after the data. With pos 4525 and 1000 data bytes: (4525 + 4 + 1000 + 12288) /
      // 8192 = 2, and 2 * 8192 - 4529 = 11855, so records start at 16384.
      int encryptedHeaderSize = ((pos + 4 + dataPos + 4096 + 8192) / 8192) * 8192 - pos - 4;
      headerPage.SetInt32(pos, encryptedHeaderSize);
      pos = pos + 4;
      Buffers.EnsureBufferSize(ref encryptedHeader, dataPos, 4096 + 8192);
      // The rest of the block is zero-filled before encryption so the encrypted bytes cover a
      // defined content.
      while (dataPos < encryptedHeaderSize) { dataPos += Buffers.SetByte(encryptedHeader, dataPos, (Byte)0); }
      if (encryption != null) { encryption.Encrypt(encryptedHeader, 0, encryptedHeaderSize); }
      headerPage.Write(pos, encryptedHeader, 0, encryptedHeaderSize);
      storage.CommitChanges();
    }

    /// <summary>
    /// Registers an index definition in Indexes without creating storage. The value size is the key
    /// size plus 4 bytes, the page size comes from CalcOptimalPageSize, and a
    /// FulltextIndexDefinition makes the index a fulltext one.
    /// </summary>
    protected Index InitIndex(string name, IndexDefinition definition, bool unique, bool inMemory) {
      Index index = new Index(name, (definition is FulltextIndexDefinition), inMemory);
      index.ValueSize = (Int16)(4 + definition.GetKeySize());
      index.Definition = definition;
      index.IsUnique = unique;
      index.PageSize = index.CalcOptimalPageSize();
      Indexes.Add(index);
      return index;
    }

    /// <summary>
    /// Creates the index storage and writes the header's index list. If either fails, the new
    /// storage is deleted again before rethrowing, so no orphan file remains; the Index entry
    /// itself is left to the caller.
    /// </summary>
    protected void CreateIndexStorage(Index index) {
      string indexName = CalcIndexFileName(index);
      storage.Tablespace.CreateStorage(indexName, index.PageSize);
      Storage indexStorage = storage.Tablespace.GetStorage(indexName, null, index.InMemory);
      try {
        index.NewFile(indexStorage);
        WriteIndexes();
      }
      catch (Exception) {
        storage.Tablespace.DeleteStorage(indexName);
        throw;
      }
    }

    #endregion helper methods

    #region private

    /// <summary>
    /// Limits exposed to callers: 32768 bytes per record and 1000 columns. The column limit matches
    /// the check in ReadHeaderV5.
    /// </summary>
    static public int MaxRecordSize {
      get { return maxRecordSize; }
    }

    static public int MaxColumnCount {
      get { return maxColumnCount; }
    }

    /// <summary>
    /// Index names in the header and in file names carry ".ift" for fulltext and ".ind" otherwise.
    /// </summary>
    private string CalcIndexExtendedName(string indexName, bool isFulltext) {
      if (isFulltext) { return indexName + ".ift"; }
      else { return indexName + ".ind"; }
    }

    /// <summary>
    /// Splits at the last dot: "ByDate.ind" gives "ByDate" and not fulltext, and "Words.ift" gives
    /// "Words" and fulltext. A name without a dot is taken whole as a non-fulltext index.
    /// </summary>
    private void AnalyzeIndexExtendedName(string extendedName, out string name, out bool isFulltext) {
      int len1 = extendedName.LastIndexOf('.');
      if (len1 >= 0) {
        isFulltext = extendedName.EndsWith(".ift");
        name = extendedName.Substring(0, len1);
      } else {
        isFulltext = false;
        name = extendedName;
      }
    }

    /// <summary>
    /// Combines the table name without extension, '!' and the extended index name: table "Orders"
    /// and index "ByDate" give "Orders!ByDate.ind".
    /// </summary>
    private string CalcIndexFileName(string indexName, bool isFulltext) {
      return (Path.GetFileNameWithoutExtension(name) + '!' + CalcIndexExtendedName(indexName, isFulltext));
    }

    private string CalcIndexFileName(Index index) {
      return CalcIndexFileName(index.Name, index.IsFulltext);
    }

    /// <summary>
    /// Strips "&lt;table&gt;!" from an index file name, the inverse of CalcIndexFileName:
    /// "Orders!ByDate.ind" gives "ByDate.ind".
    /// </summary>
    private string ExtractIndexExtendedName(string indexFileName) {
      return indexFileName.Substring(Path.GetFileNameWithoutExtension(name).Length + 1);
    }

    /// <summary>
    /// Memo and blob storages share the base name of the row storage: "Orders.dat" gives
    /// "Orders.mmo" and "Orders.blb".
    /// </summary>
    private string CalcMemoPath() {
      return Path.ChangeExtension(FilePath, ".mmo");
    }

    private string CalcBlobPath() {
      return Path.ChangeExtension(FilePath, ".blb");
    }

    /// <summary>
    /// Names from GetNewTempIndexName start with "tmp", and so does any other index whose name
    /// begins that way.
    /// </summary>
    private bool IsIndexTemporary(Index index) {
      return index.Name.StartsWith("tmp");
    }

    /// <summary>
    /// An index counts as redundant when another open, non-system, non-temporary index with the
    /// same uniqueness has a definition that covers this one's.
    /// </summary>
    private bool IsIndexRedundant(Index index) {
      bool isRedundant = false;
      foreach (Index idx in Indexes) {
        if (!object.ReferenceEquals(idx, index)
        && idx.State == IndexState.Open
        && !idx.IsSystem
        && !IsIndexTemporary(idx)
        && (idx.IsUnique == index.IsUnique)
        && (idx.Definition != null) && (idx.Definition.Covers(index.Definition))) {
          isRedundant = true;
          break;
        }
      }
      return isRedundant;
    }

    /// <summary>
    /// Searches the tree for an existing entry with the same key and writes what it finds into
    /// WorkBuffer1; any positive result means the key is taken and raises a constraint violation.
    /// </summary>
    private void CheckIndexUniqueness(IndexAccessor indexAccessor, byte[] newIndexValue) {
      if (indexAccessor.Tree.FindKeyExact4(newIndexValue, indexAccessor.WorkBuffer1) > 0) {
        throw new TurboDBConstraintViolationException(indexAccessor.Index.Name, "Rows must be unique with respect to this key/index.", null);
      }
    }

    /// <summary>
    /// Adds a record's entries to every open index under recordNo. Fulltext indexes take the words
    /// of their columns, skipping long columns with no value supplied; the other indexes take the
    /// calculated value.
    /// </summary>
    private void InsertRecordIntoIndexes(int recordNo, byte[] data, RecordBlob[] longValues) {
      foreach (IndexAccessor idxAccessor in indexAccessors) {
        if (idxAccessor.Index.IsFulltext) {
          FulltextIndex idx = (FulltextIndex)idxAccessor;
          this.SetFieldBuffer(data, longValues);
          try {
            idx.ClearWordBuffer();
            for (int j = 0; j < idx.FulltextIndexDef.ColumnCount; j++) {
              Int16 columnIndex = idx.FulltextIndexDef.GetColumnIndex(j);
              if (this.ColumnDefinitions[columnIndex].IsLong && ((longValues[columnIndex].memo == null) && (longValues[columnIndex].blob == null))) { 
                continue; 
              }
              idx.AddRecordText(recordNo, this.recordFields[columnIndex].GetString(true));
            }
            idx.ApplyRecords();
          }
          finally {
            this.SetFieldBuffer(this.recBuffer, null);
          }
        }
        else {
          CalcIndexValue(data, recordNo, idxAccessor.Definition, idxAccessor.WorkBuffer1);
          idxAccessor.Tree.InsertValue(idxAccessor.WorkBuffer1);
        }
      }
    }

    /// <summary>
    /// Writes the index count and 50 slots of 90 bytes at indexesOffset and returns 4502, the
    /// number of bytes used. In-memory indexes and "sys_" indexes other than "sys_id" (in any case)
    /// are left out, so these system indexes are rebuilt by InitSystemIndexes on open.
    /// </summary>
    private Int32 WriteIndexes() {
      headerPage.LoadPage(0);
      int pos = indexesOffset;
      Int16 realIndexCount = (Int16)(Indexes.Count);
      foreach (Index idx in Indexes) {
        if (idx.InMemory || (idx.Name.StartsWith("sys_", StringComparison.OrdinalIgnoreCase) && (!idx.Name.Equals("sys_id", StringComparison.OrdinalIgnoreCase)))) {
          --realIndexCount;
        }
      }
      headerPage.SetInt16(pos, realIndexCount);
      pos += 2;
      int realIndexCntr = 0;
      foreach (Index idx in Indexes) {
        if (!idx.InMemory) {
          if (!idx.Name.StartsWith("sys_", StringComparison.OrdinalIgnoreCase) || (idx.Name.Equals("sys_id", StringComparison.OrdinalIgnoreCase))) {
            headerPage.SetWPUTF16String(pos, CalcIndexExtendedName(idx.Name, idx.IsFulltext), 44);
            pos += 90;
            ++realIndexCntr;
          }
        }
      }
      for (int i = realIndexCount; i < 50; i++) {
        headerPage.SetWPUTF16String(pos, "", 44);
        pos += 90;
      }
      return pos - indexesOffset;
    }

    /// <summary>
    /// Writes the level-4 index list of 45-byte slots used by WriteHeaderV4 and returns its length
    /// in bytes.
    /// </summary>
    private Int32 WriteIndexesV4() {
      int pos = indexesOffset;
      headerPage.LoadPage(0);
      short realIndexCount = (short)(Indexes.Count);
      if (GetIndex("sys_id") != null) { --realIndexCount; }
      headerPage.SetInt16(pos, (short)Indexes.Count);
      pos += 2;
      foreach (Index idx in Indexes) {
        if (idx.Name != "sys_Id") {
          headerPage.SetBPAnsiString(pos, CalcIndexExtendedName(idx.Name, idx.IsFulltext), 44);
          pos += 45;
        }
      }
      pos += (50 - realIndexCount) * 45;
      return pos - indexesOffset;
    }

    /// <summary>
    /// Page 0 is loaded first because the header page site may have been unloaded, as Clear does.
    /// </summary>
    private void WriteRecordCount(Int32 recordCount) {
      headerPage.LoadPage(0);
      headerPage.SetInt32(recordCountOffset, recordCount);
    }

    /// <summary>
    /// Closes every index, then deletes temporary indexes and those system indexes that
    /// IsIndexRedundant reports, while the header page can still take the new index list. It then
    /// closes the memo and blob files, disposes both page sites, cuts the row storage to the end of
    /// the last record, commits and disposes it.
    /// </summary>
    private void DoClose() {
      foreach (Index index in Indexes) {
        CloseIndex(index);
      }
      // Deleting from the end keeps the remaining positions valid while DeleteIndex removes
      // entries from Indexes.
      for (int i = Indexes.Count - 1; i >= 0; --i) {
        if (IsIndexTemporary(Indexes[i]) || (Indexes[i].IsSystem && IsIndexRedundant(Indexes[i]))) {
          DeleteIndex(Indexes[i]);
        }
      }
      if (memoFile != null) { memoFile.Close(); }
      if (blobFile != null) { blobFile.Close(); }
      recBuffer = null;
      if (workPage != null) { workPage.Dispose(); workPage = null; }
      if (headerPage != null) { headerPage.Dispose(); headerPage = null; }
      storage.CommitChanges();
      // Example: fileOffset 16384 with 10 records of 100 bytes cuts the storage to 17384, dropping
      // any space left beyond the last record, such as after deletes.
      long eofPosition = fileOffset + recordCount * RecordSize;
      storage.SetStorageSize(eofPosition);
      storage.CommitChanges();
      if (storage != null) { storage.Dispose(); storage = null; }
    }

    private bool temporary;
    private string name;
    private Storage storage;
    /// <summary>
    /// Page site fixed on page 0, through which the header values and the index list are read and
    /// written; its being non-null is what IsOpen tests.
    /// </summary>
    private PageSite headerPage = null;
    private PageSite workPage = null;
    private MemoFile memoFile;
    private BlobFile blobFile;
    /// <summary>
    /// Written first in both header formats and compared on read to recognise a table file.
    /// </summary>
    private int tdbFileTag = -11031964;

    /// <summary>
    /// Byte offsets within page 0 set while reading or writing the header; WriteRecordCount, the
    /// auto-increment methods and WriteIndexes write at these positions.
    /// </summary>
    private Int32 recordCountOffset;
    private Int32 nextAutoIncOffset;
    private Int32 recordCount;
    private Int32 capacity;
    private Int32 indexesOffset;
    /// <summary>
    /// Byte position of record 1 in the row storage, right after the header.
    /// </summary>
    private Int64 fileOffset;
    private IModificationLog modificationLog;
    /// <summary>
    /// Record encryption, or null; WriteRecord encrypts with it and ReadRecord decrypts when it is
    /// passed in.
    /// </summary>
    private Encryption encryption;

    private static int maxRecordSize = 32768;
    private static int maxColumnCount = 1000;
    #endregion
  };

};
