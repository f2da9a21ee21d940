using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
  internal class Catalog : ICatalogServices {
    private string tempDirectory = null;
    private List<Table> tables = new List<Table>(100);
    
    private LocalSession masterSession = null;
    private Tablespace tablespace = null;
    private Tablespace tempTablespace = null;
    private RoutineList userRoutines = new RoutineList(100);

    private EncryptionAlgorithm encryptionAlgorithm = null;
    private string password = null;
    
    private int refCount = 0;
    
    public Catalog() : base() {}
    
    public Catalog(Tablespace tablespace) : base() {
      this.tablespace = tablespace;
      this.refCount = 0;
    }
    
    #region ICatalogServices Members
    
    public Tablespace Tablespace {
      get           { return this.tablespace; }
    }
    
    public Tablespace TempTablespace {
      get           { return this.tempTablespace; }
    }

    public ISessionServices SessionServices {
      get           { return this.masterSession; }
    }

    public SqlParser GetParser() {
      return new SqlParser(this.masterSession);
    }

    public void AdjustForeignKeys(Table table, byte[] prevRecord, byte[] newRecord) {
      if (prevRecord != null) {
        lock(tables) {
          foreach(Table t in tables) {
            for (int n = 0; n < t.ForeignKeyCount; ++n) {
              ForeignKey fk = t.GetForeignKey(n);
              if (fk.ParentTable == table) {
                t.EnsureForeignKeyOpen(fk);
                ForeignKey.Action action = (newRecord == null) ? fk.DeleteAction : fk.UpdateAction;
                switch (action) {
                  case ForeignKey.Action.Reject:
                    break;
                  case ForeignKey.Action.SetNull:
                  case ForeignKey.Action.SetDefault: {
                    BlockStatement block = (newRecord == null) ? fk.DeleteActionStatement : fk.UpdateActionStatement;
                    for (int i = 0; i < ((IndexVector)fk.ParentIndex.Definition).Length; ++i) {
                      ColumnDefinition column = table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[i].ColumnIndex];
                      block.Parameters.SetParameterValue("old_" + column.Name, Table.GetRecordValue(prevRecord, column));
                      block.Parameters.SetParameterValue("new_" + column.Name, Convert.DBNull);
                    }
                    block.DoExecute();
                  } break;
                  case ForeignKey.Action.Cascade: {
                    BlockStatement block = (newRecord == null) ? fk.DeleteActionStatement : fk.UpdateActionStatement;
                    for (int i = 0; i < ((IndexVector)fk.ParentIndex.Definition).Length; ++i) {
                      ColumnDefinition column = table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[i].ColumnIndex];
                      block.Parameters.SetParameterValue("old_" + column.Name, Table.GetRecordValue(prevRecord, column));
                      if (newRecord != null)
                        block.Parameters.SetParameterValue("new_" + column.Name, Table.GetRecordValue(newRecord, column));
                    }
                    block.DoExecute();
                  } break;
                }
              }                                  
            }
          }
        }
      }
    }

		public void CheckForeignKeys(Table table, byte[] prevRecord, byte[] newRecord) {
			if (newRecord != null) {
				for (int n = 0; n < table.ForeignKeyCount; ++n) {
					ForeignKey fk = table.GetForeignKey(n);
					this.EnsureForeignKeyOpen(table, fk);
					if (!fk.ParentTable.FindCorrespondingRecord(fk.ParentIndex, table, fk.Index, newRecord))
						throw new TurboDBConstraintViolationException(fk.Name, fk.SqlText, null);
				}
			}
			if (prevRecord != null) {
				lock(tables) {
					foreach(Table t in tables) {
						for (int n = 0; n < t.ForeignKeyCount; ++n) {
							ForeignKey fk = t.GetForeignKey(n);
							if (fk.ParentTable == table) {
								this.EnsureForeignKeyOpen(t, fk);
								if (((newRecord == null) && (fk.DeleteAction == ForeignKey.Action.Reject)) ||
										((newRecord != null) && (fk.UpdateAction == ForeignKey.Action.Reject))) {
									if (t.FindCorrespondingRecord(fk.Index, table, fk.ParentIndex, prevRecord))
										throw new TurboDBConstraintViolationException(fk.Name, fk.SqlText, null);
								}
							}                                  
						}
					}
				}
			}
		}
    
    #endregion
    
    internal string Name {
      get           { return this.tablespace.FileName; }
    }

    internal string TempDirectory {
      get           { return this.tempDirectory; }
      set           { this.tempDirectory = value; }
    }
    
    internal EncryptionAlgorithm EncryptionAlgorithm {
      get           { return this.encryptionAlgorithm; }
    }
    
    internal string Password {
      get           { return this.password; }
    }
    
    internal RoutineList UserRoutines {
      get           { return this.userRoutines; }
    }
    
    public LocalSession MasterSession {
      get           { return this.masterSession; }
    }
    
    public void Create(EncryptionAlgorithm encryptionAlgorithm, string password) {
      if ((encryptionAlgorithm != EncryptionAlgorithm.None) && (encryptionAlgorithm != EncryptionAlgorithm.Default)) {
        this.encryptionAlgorithm = encryptionAlgorithm;
        this.password = password;
        CreateCatalogTable("sys_UserTables");
      }
    }
    
    public void Open(string password, int timeout) {      
      this.password = password;
      this.masterSession = new LocalSession();
      this.masterSession.Open(this.tablespace.FileName, password, 100, timeout);
    }
    
    public void OpenAllTables() {
      Tablespace tablespace = this.Tablespace;
      StorageDir dir = tablespace.GetStorageDir("");
      string filePattern = 
        Fenviria.Utilities.StringExtensions.GetRegExForFilePattern("*.dat") + '|' + 
        Fenviria.Utilities.StringExtensions.GetRegExForFilePattern("*.rel");
      encryptionAlgorithm = EncryptionAlgorithm.Default;
      int pos = dir.FindRegEx(filePattern, -1);
      while (pos >= 0) {
        DirectoryEntry entry;
        dir.GetEntry(pos, out entry);
        try {
          if (this.FindLoadedTable(entry.name) == null)
            this.OpenBaseTable(entry.name);
          if (encryptionAlgorithm == EncryptionAlgorithm.Default) {
            Encryption enc = ((BaseTable)this.GetTable(entry.name, false)).Encryption;
            if (enc != null)
              encryptionAlgorithm = enc.Algorithm;
          }
        }
        catch (Exception ex) {
          if (ex is TurboDBEncryptionException)
            throw;
          Log.LogError("Could not open table '{0}': {1}", entry.name, ex.Message);
        }
        pos = dir.FindRegEx(filePattern, pos);
      }
      if (this.ExistsTable("sys_UserRoutines")) {
        Table userRoutinesTable = this.GetTable("sys_UserRoutines", false);
        Accessor acc = new Accessor(userRoutinesTable, null, null);
        SqlParser parser = new SqlParser(this.MasterSession);
        bool found = acc.MoveFirst();
        while (found) {
          parser.InitParsing("CREATE " + acc.Fields[3].GetString(false));
          try {
            using (Statement st = parser.ParseStatement(null)) {
              st.Setup(null);
              ((CreateRoutineStatement)st).Register();
            }
          }
          catch (Exception ex) {
            Log.LogError("User-defined function '{0}'could not be installed: {1}", acc.Fields[3].GetString(false), ex.Message);
          }
          found = acc.MoveNext();
        }
      }
    }
    
    public void Close() {
      lock(tables) {
        this.UserRoutines.Clear();
        for (int n = tables.Count - 1; n >= 0; --n) {
          if (tables[n] is BaseTable)
            this.CloseBaseTable((BaseTable)tables[n]);
        }
        tables.Clear();
      }
    }
    
    internal void CheckDatabase() {
      lock(tables) {
        foreach(Table table in tables)
          table.Check();
      }
    }

    internal void CopyTables(Catalog source, RepairOptions options) {
      bool somethingChanged;
      bool userTablesCopied = false;
      do {
        somethingChanged = false;
        bool copiedSomething = false;

        foreach (BaseTable st in source.tables) {
        	if (!st.IsOpen)
        		source.OpenBaseTable(st.Name);
          if ((!Database.IsSystemTableName(st.Name)) || ((st.Name.IsTdbIdentifierEqual("sys_UserTables")) && (!userTablesCopied))) {
            if (!this.GetTableNames().Contains(st.Name)) {
              somethingChanged = true;
              bool tableCopied = true;
              foreach (ForeignKey fk in st.ForeignKeys) {
                if (!this.GetTableNames().Contains(fk.ParentTableName)) {
                  tableCopied = false;
                  break;
                }
              }
              if (tableCopied) {
                bool mustCreate = true;
                if (st.Name.IsTdbIdentifierEqual("sys_UserTables")) {
                  userTablesCopied = true;
                  if (this.GetTable(st.Name, true) != null)
                    mustCreate = false;
                }
                if (mustCreate) {
                  using (BaseTable dt = new BaseTable(st.Name, this, false)) {
                    dt.CopyStructure(st);
                    this.CreateBaseTable(dt, this.password);
                  }
                }
                Table dt3 = this.GetTable(st.Name, true);
                using (Accessor dtacc = new Accessor(dt3, null, "CopyTarget")) {
                  using (Accessor stacc = new Accessor(st, null, "CopySource")) {
                    List<int> nilList = new List<int>();
                    for (int n = 0; n < st.ColumnCount; ++n)
                      nilList.Add(n);
                    dtacc.CopyRowsFrom(stacc, nilList, true);
                    dt3.CommitChanges();
                  }
                }
                copiedSomething = true;
              }
            }
          }
        }
        if ((somethingChanged) && (!copiedSomething))
          throw new TurboDBException("Could not copy all tables.");
      } while(somethingChanged);
    }

    internal List<string> GetTableNames() {
      List<string> names = new List<string>();
      lock (tables) {
        foreach(Table table in tables) {
          if (!Database.IsSystemTableName(table.Name))
            names.Add(table.Name);
        }
      }
      return names;
    }

    public void CreateBaseTable(string tableName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password,
      ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys) {
      this.CreateBaseTable(this.masterSession, tableName, tableLevel, encryptionAlgorithm, password, columnDefinitions, keys, constraints, foreignKeys, false);
    }

    public void CreateBaseTable(BaseTable table, string password) {
      if (table.TableLevel < 1)
        table.TableLevel = 5;
      if (table.TableLevel != 5)
        throw new TurboDBException("Can create only tables from level 5 on.");

      if ((this.encryptionAlgorithm == EncryptionAlgorithm.None) && (password == null))
        password = "";

      table.CheckColumnDefinitions();
      table.InitSystemIndexes();
      table.Setup(false);
      table.Create();
      if (table.Encryption == null)
        this.encryptionAlgorithm = EncryptionAlgorithm.None;
      else
        this.encryptionAlgorithm = table.Encryption.Algorithm;
      this.password = password;
      this.OpenBaseTable(this.masterSession, table.Name, table.Temporary);
    }
    
    public BaseTable CreateTemporaryTable(LocalSession session, string baseName, short tableLevel, EncryptionAlgorithm encryptionAlgorithm, string password, 
      ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, List<CheckConstraint> constraints, List<ForeignKey> foreignKeys) {
      BaseTable result;
      Random r = new Random();
      lock(this.tables) {
        string name = "sys_tmp_" + baseName;
        do {
          name = Path.ChangeExtension(name, ".dat");
          if (!tempTablespace.ExistsStorage(name))
            break;
          else
            name = "sys_tmp_" + baseName + '_' + r.Next(9999).ToString();
        } while(true);
        CreateBaseTable(session, name, tableLevel, encryptionAlgorithm, password, 
          columnDefinitions, keys, constraints, foreignKeys, true);
        result = (BaseTable)this.GetTable(name, true);
      }
      return result;
    }

    public void ReplaceBaseTable(LocalSession session, BaseTable table, BaseTable newTable, List<int> mapping) {
      string oldName = table.Name;
      
      string tempName = "~" + oldName;
      BaseTable delTab = (BaseTable)session.GetTable(tempName);
			if (delTab != null) {
				session.MainCatalog.EraseBaseTable(delTab);
				Database.TheDatabase.LockManager.RemoveLocker(delTab.Locker);
			}

      foreach(Table t in this.tables)
        t.UnlinkFrom(table);
      this.RenameBaseTable(table, tempName, true);

      string newTablePassword = (newTable.Encryption == null ? null : newTable.Encryption.Password);
      this.CreateBaseTable(newTable, newTablePassword);
      BaseTable oldTable = (BaseTable)session.GetTable(oldName);
      session.LockClient.TryAcquireWriteLock(oldTable.Locker);
      try {
        using (Accessor newAccessor = new Accessor(oldTable, null, "AlterTableNew")) {
          using (Accessor oldAccessor = new Accessor(table, null, "AlterTableOld")) {
            newAccessor.CopyRowsFrom(oldAccessor, mapping, false);
            newAccessor.Table.CommitChanges();
          }
        }
        ILocker locker = table.Locker;
        this.EraseBaseTable(table);
        session.LockClient.ReleaseLock(locker, LockType.Writing);
        Database.TheDatabase.LockManager.RemoveLocker(locker);
      }
      catch(Exception ex) {
        ILocker locker = newTable.Locker;
        this.EraseBaseTable(newTable);
        RenameBaseTable(table, oldName, true);
        session.LockClient.ReleaseLock(locker, LockType.Writing);
        Database.TheDatabase.LockManager.RemoveLocker(locker);
        throw new TurboDBException("Cannot alter table '{0}': " + ex.Message, null, oldName);
      }
      if (!table.Name.StartsWith("sys_"))
        session.MainCatalog.UpdateTableSystemTables();
    }
    
    internal void CloseBaseTable(BaseTable table) {
      lock(this.tables) {
        Database.TheDatabase.LockManager.RemoveLocker(table.Locker);
        table.Close();
        this.tables.Remove(table);
      }
    }
    
    internal void RenameBaseTable(BaseTable table, string newName, bool overwrite) {
      table.Rename(newName, overwrite);
      Database.TheDatabase.LockManager.RenameLocker(table.Locker, table.Name);
    }
    
    internal void EraseBaseTable(BaseTable table) {
      lock(tables) {
        Log.LogTrace("Erasing table {0}", table.Name);

        if (this.tables.IndexOf(table) < 0)
          throw new TurboDBException("Table '{0}' not found in catalog '{1}'.", null, table.Name, this.Name);
        foreach(Table t in this.tables) {
          if (t.RequiresTable(table))
            throw new TurboDBException("Table '{0}' is required by table '{1}' and cannot be dropped", null, table.Name, t.Name);
        }
        table.Erase();
        this.tables.Remove(table);
        table.Dispose();
      }
    }
    
    internal void EraseBaseTable(BaseTable table, bool dummy) {
      ILocker locker = table.Locker;
      this.EraseBaseTable(table);
      Database.TheDatabase.LockManager.RemoveLocker(locker);
    }
    
    internal bool ExistsTable(string name) {
      bool result = (this.FindLoadedTable(name) != null);
      if (!result) {
        string filename = Path.GetFileName(name);
        if (Path.GetExtension(name) == "")
          filename = Path.ChangeExtension(filename, ".dat");
        result = this.tablespace.ExistsStorage(filename);
      }
      return result;
    }
    
    public void CommitChanges() {
      lock(this.tables) {
        foreach(Table table in this.tables)
          table.CommitChanges();
      }
    }
    
    public void SetModificationLog(Transaction transaction) {
      lock(this.tables) {
        foreach(Table table in this.tables) {
          if (table is BaseTable)
            (table as BaseTable).SetModificationLog(transaction);
        }
      }
    }
    
    public IEnumerable<Table> Tables {
      get { 
        lock(this.tables) {
          foreach(Table t in this.tables)
            yield return t;
        }
      }
    }
    
    public Table GetTable(string name, bool forWriting) {
      Table result = this.FindLoadedTable(name);
      if (result == null) {
        string filename = Path.GetFileName(name);
        if (Path.GetExtension(filename) == "")
          filename = Path.ChangeExtension(filename, ".dat");
        if (this.tablespace.ExistsStorage(filename))
          result = this.OpenBaseTable(name);
        else if (Database.IsSystemTableName(name)) {
          CreateCatalogTable(name);
          result = this.GetTable(name, forWriting);
        }
      }
      return result;
    }
    
    public void LinkTable(Table table, ForeignKey foreignKey, bool force) {
      Table parentTable =
        force ? this.GetTable(foreignKey.ParentTableName, false) : this.FindLoadedTable(foreignKey.ParentTableName);
      if (parentTable == null) {
        if (force) {
          foreignKey.SetupException = 
            new TurboDBException("Foreign key '{0}' is invalid. Referenced table '{1}' is not available.", 
              null, foreignKey.Name, foreignKey.ParentTableName);
          throw foreignKey.SetupException;
        }
      }
      else
        foreignKey.SetParentTable(parentTable);
    }
    
    public void LinkTable(Table table, LinkColumnDefinition linkColDef, bool force) {
      Table linkedTable = 
        force ? this.GetTable(linkColDef.LinkedTableName, false) : this.FindLoadedTable(linkColDef.LinkedTableName);
      if (linkedTable == null) {
        if (force)
          throw new TurboDBException("Link or relation column '{0}' is invalid. Referenced table '{1}' is not available.", 
            null, linkColDef.Name, linkColDef.LinkedTableName);
      }
      else
        linkColDef.SetLinkedTable(linkedTable);
    }

    public void SetupForeignKey(Table table, ForeignKey fk) {
      try {
        if (fk.ParentTable == null)
          this.LinkTable(table, fk, true);
        IndexVector iv = table.ParseHierarchicalIndexSpec(fk.IndexSpecification);
        Fenviria.TurboDBManaged.Index index = table.FindIndexForDefinition(iv, false, false, false);
        if (index == null) {
          fk.SetupException = 
            new TurboDBException("Foreign key '{0}' is invalid. The required index for '{1}' does not exist.", null, 
            fk.Name, fk.IndexSpecification);
          throw fk.SetupException;
        }
        fk.SetIndex(index);
        if (fk.ParentTable.PrimaryKey == null) {
          fk.SetupException = 
            new TurboDBException(string.Format("The referenced table '{0}' for foreign key '{1}' does not have a primary key", fk.ParentTable.Name, fk.Name));
          throw fk.SetupException;
        }
        iv = fk.ParentTable.ParseHierarchicalIndexSpec(fk.ParentTable.GetKeyColumnNames(fk.ParentTable.PrimaryKey));
        IndexVector parentIv = fk.ParentTable.ParseHierarchicalIndexSpec(fk.ParentIndexSpecification);
        if (!parentIv.IsSameAs(iv)) {
          fk.SetupException =
            new TurboDBException(string.Format("The foreign key '{0}' ({1}) does not refer to a primary key in the referenced table", fk.Name, fk.SqlText));
          throw fk.SetupException;
        }
        index = ((BaseTable)fk.ParentTable).FindIndexForDefinition(parentIv, false, false, true);
        if (index == null) {
          fk.SetupException =
            new TurboDBException(string.Format("Invalid foreign key '{0}' ({1}): Index in referenced table not available", fk.Name, fk.SqlText));
          throw fk.SetupException;
        }
        fk.SetParentIndex(index);
        if (fk.UpdateAction != ForeignKey.Action.Reject) {
          fk.SetUpdateActionStatement(this.CreateForeignKeyUpdateStatement(table, fk.ParentTable, fk));
          fk.UpdateActionStatement.Setup(null);
        }
        if (fk.DeleteAction != ForeignKey.Action.Reject) {
          fk.SetDeleteActionStatement(this.CreateForeignKeyDeleteStatement(table, fk.ParentTable, fk));
          fk.DeleteActionStatement.Setup(null);
        }
      }
      catch (Exception) {
        fk.SetIndex(null);
        fk.SetParentIndex(null);
        fk.SetUpdateActionStatement(null);
        fk.SetDeleteActionStatement(null);
        throw;
      }
    }

    public void SetupLink(Table table, LinkColumnDefinition linkColumnDefinition) {
      Table linkedTable = this.GetTable(linkColumnDefinition.LinkedTableName, false);
      if (linkedTable == null)
        throw new TurboDBException("Linked table '{0}' not found.", null, linkColumnDefinition.LinkedTableName);
      linkColumnDefinition.SetLinkedTable(linkedTable);
    }
    
    public void CreateCatalogTable(string tableName) {
      if (tableName.IsTdbIdentifierEqual("sys_UserTables")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("Name", TurboDBType.WideString, ColumnOptions.None, 44));
        cdList.Add(new StringColumnDefinition("FileName", TurboDBType.WideString, ColumnOptions.None, 255));
        cdList.Add(new StringColumnDefinition("Key", TurboDBType.WideString, ColumnOptions.None, 40));
        this.CreateBaseTable("sys_UserTables", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserTablesTable(this.GetTable("sys_UserTables", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserColumns")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 128));
        cdList.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
        cdList.Add(new SimpleColumnDefinition("DataType", TurboDBType.Byte, ColumnOptions.None));
        cdList.Add(new SimpleColumnDefinition("Nullable", TurboDBType.Boolean, ColumnOptions.None));
        cdList.Add(new SimpleColumnDefinition("Precision", TurboDBType.SmallInt, ColumnOptions.Nullable));
        cdList.Add(new SimpleColumnDefinition("ExpressionType", TurboDBType.Byte, ColumnOptions.None));
        cdList.Add(new StringColumnDefinition("Expression", TurboDBType.WideString, ColumnOptions.Nullable, 255));
        cdList.Add(new StringColumnDefinition("Specification", TurboDBType.WideString, ColumnOptions.Nullable, 255));
        this.CreateBaseTable("sys_UserColumns", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserColumnsTable(this.GetTable("sys_UserColumns", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserTableConstraints")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("ConstraintName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new EnumColumnDefinition("ConstraintType", ColumnOptions.None, 
          Domain.Domains.GetEnumDomain(new string[] {"PrimaryKey", "Unique", "ForeignKey", "Check"}, false)));
        this.CreateBaseTable("sys_UserTableConstraints", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserTableConstraintsTable(this.GetTable("sys_UserTableConstraints", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserKeyColumns")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ConstraintName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
        this.CreateBaseTable("sys_UserKeyColumns", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserKeyColumnsTable(this.GetTable("sys_UserKeyColumns", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserIndexes")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("IndexName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new EnumColumnDefinition("IndexKind", ColumnOptions.None, Domain.Domains.GetEnumDomain(new string[] {"Hierarchical", "Calculated", "Full-text"}, false)));
        cdList.Add(new SimpleColumnDefinition("IsUnique", TurboDBType.Boolean, ColumnOptions.None));
        this.CreateBaseTable("sys_UserIndexes", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserIndexesTable(this.GetTable("sys_UserIndexes", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserIndexColumns")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("IndexName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ColumnName", TurboDBType.WideString, ColumnOptions.None, 80));
        cdList.Add(new SimpleColumnDefinition("Ordinal", TurboDBType.SmallInt, ColumnOptions.None));
        cdList.Add(new EnumColumnDefinition("SortDirection", ColumnOptions.None, Domain.Domains.GetEnumDomain(new string[] {"Ascending", "Descending"}, false)));
        this.CreateBaseTable("sys_UserIndexColumns", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserIndexColumnsTable(this.GetTable("sys_UserIndexColumns", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserRoutines")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("Name", TurboDBType.String, ColumnOptions.None, 40));
        cdList.Add(new StringColumnDefinition("ReturnType", TurboDBType.String, ColumnOptions.Nullable, 80));
        string[] langStrings = { "SQL", "CLR" };
        cdList.Add(new EnumColumnDefinition("Language", langStrings, ColumnOptions.None));
        cdList.Add(new SimpleColumnDefinition("Declaration", TurboDBType.WideMemo, ColumnOptions.None));
				KeyDefinitionList keyList = new KeyDefinitionList(10);
				Key primKey = new Key(true);
				primKey.AddColumn(cdList.FindColumn("Name").ColumnIndex);
				keyList.Add(primKey);
				this.CreateBaseTable("sys_UserRoutines", 0, EncryptionAlgorithm.Default, null, cdList, keyList, null, null);
			}
			else if (tableName.IsTdbIdentifierEqual("sys_UserCheckConstraints")) {
				ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.String, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ConstraintName", TurboDBType.String, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("CheckClause", TurboDBType.String, ColumnOptions.None, 1023));
        this.CreateBaseTable("sys_UserCheckConstraints", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserCheckConstraintsTable(this.GetTable("sys_UserCheckConstraints", true));
      }
      else if (tableName.IsTdbIdentifierEqual("sys_UserReferentialConstraints")) {
        ColumnDefinitionList cdList = new ColumnDefinitionList();
        cdList.Add(new StringColumnDefinition("TableName", TurboDBType.String, ColumnOptions.None, 80));
        cdList.Add(new StringColumnDefinition("ConstraintName", TurboDBType.String, ColumnOptions.None, 80));
				cdList.Add(new StringColumnDefinition("ReferencedTableName", TurboDBType.String, ColumnOptions.None, 80));
				cdList.Add(new StringColumnDefinition("UniqueConstraintName", TurboDBType.String, ColumnOptions.None, 80));
        cdList.Add(new EnumColumnDefinition("UpdateRule", new string[] {"NoAction", "Cascade"}, ColumnOptions.None));
        cdList.Add(new EnumColumnDefinition("DeleteRule", new string[] {"NoAction", "Cascade"}, ColumnOptions.None));
        this.CreateBaseTable("sys_UserReferentialConstraints", 0, EncryptionAlgorithm.Default, null, cdList, null, null, null);
        FillUserReferentialConstraintsTable(this.GetTable("sys_UserReferentialConstraints", true));
      }
		}
    
    public void UpdateTableSystemTables() {
      if (this.ExistsTable("sys_UserTables"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserTables", true), true);
      if (this.ExistsTable("sys_UserColumns"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserColumns", true), true);
      if (this.ExistsTable("sys_UserTableConstraints"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserTableConstraints", true), true);
      if (this.ExistsTable("sys_UserKeyColumns"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserKeyColumns", true), true);
      if (this.ExistsTable("sys_UserCheckConstraints"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserCheckConstraints", true), true);
      if (this.ExistsTable("sys_UserReferentialConstraints"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserReferentialConstraints", true), true);
      this.UpdateIndexSystemTables();
    }

    public void UpdateIndexSystemTables() {
      if (this.ExistsTable("sys_UserIndexes"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserIndexes", true), true);
      if (this.ExistsTable("sys_UserIndexColumns"))
        this.EraseBaseTable((BaseTable)this.GetTable("sys_UserIndexColumns", true), true);
    }
    
    
    #region ICatalogServices Members
    
    public int AddRef() {
      this.refCount++;
      return this.refCount;
    }
    
    public int Release() {
      this.refCount--;
      return this.refCount;
    }
    
    #endregion
    
    internal bool IsPasswordCorrect(string password) {
      return string.IsNullOrEmpty(this.password) ? string.IsNullOrEmpty(password) : (this.password == password);
    }
    
    internal void SetTempTablespace(Tablespace tablespace) {
      this.tempTablespace = tablespace;
    }

    protected void AssertOpen() {}

    private void CreateBaseTable(LocalSession session, string tableName, short tableLevel, 
      EncryptionAlgorithm encryptionAlgorithm, string password, ColumnDefinitionList columnDefinitions, KeyDefinitionList keys, 
      List<CheckConstraint> constraints, List<ForeignKey> foreignKeys, bool temporary) {
      BaseTable table = new BaseTable(tableName, this, temporary);
      table.TableLevel = tableLevel;
      if (encryptionAlgorithm == EncryptionAlgorithm.Default) {
        encryptionAlgorithm = (this.encryptionAlgorithm == EncryptionAlgorithm.Default) ? EncryptionAlgorithm.None : this.encryptionAlgorithm;
        password = (this.password == null) ? "" : this.password;
      }
      table.Encryption = Encryption.CreateEncryption(encryptionAlgorithm, password);
      table.ColumnDefinitions = columnDefinitions;
      if (keys != null)
        foreach(Key key in keys)
          table.CreateKey(key);
      if (constraints != null)
        foreach(CheckConstraint constraint in constraints)
          table.AddCheck(constraint);
      if (foreignKeys != null)
        foreach(ForeignKey foreignKey in foreignKeys)
          table.AddForeignKey(foreignKey);
      this.CreateBaseTable(table, password);
    }

    private BaseTable OpenBaseTable(string tableName) {
      return this.OpenBaseTable(this.masterSession, tableName, false);
    }
    
    private BaseTable OpenBaseTable(LocalSession session, string tableName, bool temporary) {
      BaseTable table = new BaseTable(tableName, this, temporary);
      lock(this.tables) {
        Log.LogTrace("Opening table {0}", tableName);

        ILocker locker = Database.TheDatabase.LockManager.AddLocker(this.Name + '.' + table.Name);
        try {
          table.Open(locker, this.password);
          this.tables.Add(table);
          table.Setup(false);
          foreach (Table t in this.tables)
            t.LinkTo(table);
          table.PrepareExpressions();
        }
        catch(Exception) {
          table.Close();
          this.tables.Remove(table);
          Database.TheDatabase.LockManager.RemoveLocker(locker);
          throw;
        }
      }
      return table;
    }

    private Table FindLoadedTable(string name) {
      Table result = null;
      lock(tables) {
        if ((name == null) || (name == ""))
          result = null;
        else if (Path.GetExtension(name) == "") {
          result = this.FindLoadedTable(Path.ChangeExtension(name, ".dat"));
          if (result == null)
            result = this.FindLoadedTable(Path.ChangeExtension(name, ".rel"));
        }
        else {
          if (Path.GetDirectoryName(name) == "") {
            foreach(Table t in tables) {
              if (t is BaseTable)
                if (string.Compare(Path.GetFileName(((BaseTable)t).FilePath), name, StringComparison.InvariantCultureIgnoreCase) == 0) {
                  result = t;
                  break;
                }
            }
          }
          else {
            foreach(Table t in tables) {
              if (t is BaseTable)
                if (string.Compare(((BaseTable)t).FilePath, name, StringComparison.InvariantCultureIgnoreCase) == 0) {
                  result = t;
                  break;
                }
            }
          }
        }
      }
      return result;
    }
    
    private void EnsureForeignKeyOpen(Table table, ForeignKey foreignKey) {
      if (!foreignKey.IsValid) {
        try {
          this.SetupForeignKey(table, foreignKey);
        }
        catch (Exception ex) {
          throw new TurboDBConstraintViolationException(foreignKey.Name, foreignKey.SqlText, ex);
        }
      }
    }
    
    private BlockStatement CreateForeignKeyDeleteStatement(Table childTable, Table parentTable, ForeignKey foreignKey) {
      BlockStatement block = new BlockStatement(this.masterSession, null);
      DeleteStatement del = new DeleteStatement(this.masterSession);
      del.SetTableName(childTable.Name);
      del.SetSearchCondition(this.CreateForeignKeySearchCondition(childTable, parentTable, foreignKey));
      for (int i = 0; i < ((IndexVector)foreignKey.ParentIndex.Definition).Length; ++i) {
        ColumnDefinition column = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
        block.Parameters.AddParameter("old_" + column.Name, column.Domain);
      }
      block.AddStatement(del);
      return block;
    }
    
    private SearchCondition CreateForeignKeySearchCondition(Table t, Table table, ForeignKey fk) {
      BooleanTerm term = null;
      int length = Math.Min(((IndexVector)fk.Index.Definition).Length, ((IndexVector)fk.ParentIndex.Definition).Length);
      for (int i = length - 1; i >= 0; --i) {
        term = new BooleanTerm(
          new ScalarComparison(false,
            new Expression(new ColumnReference(null, t.ColumnDefinitions[((IndexVector)fk.Index.Definition)[i].ColumnIndex].Name)),
            new Expression(new ColumnReference("old_" + table.ColumnDefinitions[((IndexVector)fk.ParentIndex.Definition)[i].ColumnIndex].Name)),
          ComparisonOperator.Equal), term);
      }
      return new SearchCondition(term, null);
    }
    
    private BlockStatement CreateForeignKeySelectStatement(Table childTable, Table parentTable, ForeignKey foreignKey) {
      BlockStatement block = new BlockStatement(this.masterSession, null);
      Query query = new Query(this.MasterSession, 
        new TableProjection(this.MasterSession, 
          new TableFilter(this.MasterSession, this.CreateForeignKeySearchCondition(childTable, parentTable, foreignKey), 
            new TableAccess(this.MasterSession, childTable.Name, childTable.Name, false))));
      for (int i = 0; i < ((IndexVector)foreignKey.ParentIndex.Definition).Length; ++i) {
        ColumnDefinition column = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
        block.Parameters.AddParameter("old_" + column.Name, column.Domain);
      }
      block.AddStatement(query);
      return block;
    }
    
    private BlockStatement CreateForeignKeyUpdateStatement(Table childTable, Table parentTable, ForeignKey foreignKey) {
      BlockStatement block = new BlockStatement(this.masterSession, null);
      UpdateStatement update = new UpdateStatement(this.MasterSession);
      update.SetTableName(childTable.Name);
      update.SetSearchCondition(this.CreateForeignKeySearchCondition(childTable, parentTable, foreignKey));
      for (int i = 0; i < ((IndexVector)foreignKey.ParentIndex.Definition).Length; ++i) {
        ColumnDefinition column = parentTable.ColumnDefinitions[((IndexVector)foreignKey.ParentIndex.Definition)[i].ColumnIndex];
        update.AddAssignment(new Assignment(childTable.ColumnDefinitions[((IndexVector)foreignKey.Index.Definition)[i].ColumnIndex].Name, 
          new Expression(new ColumnReference("new_" + column.Name))));
        block.Parameters.AddParameter("old_" + column.Name, column.Domain);
        block.Parameters.AddParameter("new_" + column.Name, column.Domain);
      }
      block.AddStatement(update);
      return block;
    }
    
    private void FillUserTablesTable(Table userTablesTable) {
      Accessor acc = new Accessor(userTablesTable, null, null);
      foreach(Table table in this.tables) {
        if ((table is BaseTable) && (!table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))) {
          acc.AddNew();
          acc.Fields[0].SetString(table.Name, false);
          acc.Post();
        }
      }
      acc.Dispose();
      userTablesTable.CommitChanges();
    }
    
    private void FillUserColumnsTable(Table userColumnsTable) {
      Accessor acc = new Accessor(userColumnsTable, null, null);
      foreach(Table table in this.tables) {
        if ((table is BaseTable) && (!table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase))) {
          foreach(ColumnDefinition column in table.ColumnDefinitions) {
            acc.AddNew();
            acc.Fields[0].SetString(table.Name, false);
            acc.Fields[1].SetString(column.Name, false);
            acc.Fields[2].SetLong(column.ColumnIndex + 1, false);
            acc.Fields[3].SetLong((byte)column.ColumnType, false);
            acc.Fields[4].SetLong(column.Nullable ? 1 : 0, false);
            switch (column.ColumnType) {
              case TurboDBType.String:
              case TurboDBType.WideString:
                acc.Fields[5].SetLong(((StringColumnDefinition)column).MaxLength, false);
                break;
              case TurboDBType.Float:
                acc.Fields[5].SetLong(((FloatColumnDefinition)column).Precision, false);
                break;
              case TurboDBType.Time:
                acc.Fields[5].SetLong(((TimeColumnDefinition)column).Precision, false);
                break;
              default:
                acc.Fields[5].SetToDBNull();
                break;
            }
            acc.Fields[6].SetLong((column.ExpressionText == null) ? 0 : (column.HasDefaultExpression ? 1 : 2), false);
            if (column.ExpressionText == null)
              acc.Fields[7].SetToDBNull();
            else
              acc.Fields[7].SetString(column.ExpressionText, false);
            if (acc.Table.ColumnCount >= 9) {
              switch (column.ColumnType) {
                case TurboDBType.Link:
                case TurboDBType.Relation:
                  acc.Fields[8].SetString(((LinkColumnDefinition)column).LinkedTableName, false);
                  break;
                case TurboDBType.Enum:
                  acc.Fields[8].SetString(((EnumColumnDefinition)column).GetEnumStrings(','), false);
                  break;
								case TurboDBType.AutoInc:
									acc.Fields[8].SetString(((AutoIncColumnDefinition)column).Indication, false);
									break;
                default:
                  acc.Fields[8].SetToDBNull();
                  break;
              }
            }
            acc.Post();
          }
        }
      }
      acc.Dispose();
      userColumnsTable.CommitChanges();
    }

    private void FillUserKeyColumnsTable(Table userKeyColumnsTable) {
      Accessor acc = new Accessor(userKeyColumnsTable, null, null);
			int n;
			foreach(Table table in this.tables) {
        if ((table is BaseTable) && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase)) {
          foreach(TurboDBManaged.Key key in table.Keys) {
            n = 0;
            foreach (int column in key.Columns) {
              ++n;
              acc.AddNew();
              acc.Fields[0].SetString(table.Name, false);
              acc.Fields[1].SetString(key.Name, false);
              acc.Fields[2].SetString(table.ColumnDefinitions[column].Name, false);
              acc.Fields[3].SetLong(n, false);
              acc.Post();
            }
          }
        }
				foreach(ForeignKey fk in table.ForeignKeys) {
					try {
						IndexVector iv = table.ParseHierarchicalIndexSpec(fk.IndexSpecification);
						for (short i = 0; i < iv.Length; ++i) {
							acc.AddNew();
							acc.Fields[0].SetString(table.Name, false);
							acc.Fields[1].SetString(fk.Name, false);
							short colIdx = iv.GetColumnIndex(i);
							acc.Fields[2].SetString(table.ColumnDefinitions[colIdx].Name, false);
							acc.Fields[3].SetLong(i + 1, false);
							acc.Post();
						}
					}
					catch (Exception) {}
				}
			}
      acc.Dispose();
      userKeyColumnsTable.CommitChanges();
    }
      
    private void FillUserCheckConstraintsTable(Table userCheckConstraintsTable) {
      Accessor acc = new Accessor(userCheckConstraintsTable, null, null);
      foreach(Table table in this.tables) {
        if ((table is BaseTable) && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase)) {
          foreach(CheckConstraint check in table.Checks) {
            acc.AddNew();
            acc.Fields[0].SetString(table.Name, false);
            acc.Fields[1].SetString(check.Name, false);
            acc.Fields[2].SetString(check.SearchConditionText, false);
            acc.Post();
          }
        }
      }
      acc.Dispose();
      userCheckConstraintsTable.CommitChanges();
    }
    
    private void FillUserTableConstraintsTable(Table userTableConstraintsTable) {
      Accessor acc = new Accessor(userTableConstraintsTable, null, null);
      foreach(Table table in this.tables) {
        if ((table is BaseTable) && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase)) {
          foreach(TurboDBManaged.Key key in table.Keys) {
            acc.AddNew();
            acc.Fields[0].SetString(key.Name, false);
            acc.Fields[1].SetString(table.Name, false);
            acc.Fields[2].SetString(key.IsPrimary ? "PrimaryKey" : "Unique", false);
            acc.Post();
          }
          foreach(CheckConstraint check in table.Checks) {
            acc.AddNew();
            acc.Fields[0].SetString(check.Name, false);
            acc.Fields[1].SetString(table.Name, false);
            acc.Fields[2].SetString("Check", false);
            acc.Post();
          }
          foreach(ForeignKey fk in table.ForeignKeys) {
            acc.AddNew();
            acc.Fields[0].SetString(fk.Name, false);
            acc.Fields[1].SetString(table.Name, false);
            acc.Fields[2].SetString("ForeignKey", false);
            acc.Post();
          }
        }
      }
      acc.Dispose();
      userTableConstraintsTable.CommitChanges();
    }
    
    private void FillUserIndexesTable(Table userIndexesTable) {
      Accessor acc = new Accessor(userIndexesTable, null, null);
      foreach(Table table in this.tables) {
        if ((table is BaseTable) && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase)) {
          foreach(Fenviria.TurboDBManaged.Index index in table.Indexes) {
            acc.AddNew();
            acc.Fields[0].SetString(table.Name, false);
            acc.Fields[1].SetString(index.Name, false);
            if (index.IsFulltext)
              acc.Fields[2].SetLong(3, false);
            else
              acc.Fields[2].SetLong(1, false);
            acc.Fields[3].SetLong(index.IsUnique ? 1 : 0, false);
            acc.Post();
          }
        }
      }
      acc.Dispose();
      userIndexesTable.CommitChanges();
    }

    private void FillUserIndexColumnsTable(Table userIndexColumnsTable) {
      Accessor acc = new Accessor(userIndexColumnsTable, null, null);
      foreach (Table table in this.tables) {
        if ((table is BaseTable) && !table.Name.StartsWith("sys_", StringComparison.InvariantCultureIgnoreCase)) {
          foreach (Fenviria.TurboDBManaged.Index index in table.Indexes) {
            if (!index.IsCalculated) {
              if (index.IsFulltext) {
                for (int m = 0; m < ((FulltextIndexDefinition)index.Definition).ColumnCount; ++m) {
                  acc.AddNew();
                  acc.Fields[0].SetString(table.Name, false);
                  acc.Fields[1].SetString(index.Name, false);
                  acc.Fields[2].SetString(((FulltextIndexDefinition)index.Definition).GetColumnName(m), false);
                  acc.Fields[3].SetLong(m + 1, false);
                  acc.Fields[4].SetLong(1, false);
                  acc.Post();
                }
              }
              else {
                for (int m = 0; m < ((IndexVector)index.Definition).Length; ++m) {
                  acc.AddNew();
                  acc.Fields[0].SetString(table.Name, false);
                  acc.Fields[1].SetString(index.Name, false);
                  acc.Fields[2].SetString(table.ColumnDefinitions[((IndexVector)index.Definition).GetColumnIndex(m)].Name, false);
                  acc.Fields[3].SetLong(m + 1, false);
                  acc.Fields[4].SetLong(((IndexVector)index.Definition).IsDescending(m) ? 2 : 1, false);
                  acc.Post();
                }
              }
            }
          }
        }
      }
      acc.Dispose();
      userIndexColumnsTable.CommitChanges();
    }

    private void FillUserReferentialConstraintsTable(Table userReferentialConstraintsTable) {
      Accessor acc = new Accessor(userReferentialConstraintsTable, null, null);
      lock (tables) {
        foreach (Table table in this.tables) {
          if ((table is BaseTable) && (!Database.IsSystemTableName(table.Name))) {
            foreach (ForeignKey fk in table.ForeignKeys) {
              acc.AddNew();
              acc.Fields[0].SetString(table.Name, false);
              acc.Fields[1].SetString(fk.Name, false);
              acc.Fields[2].SetString(fk.ParentTableName, false);
              try {
                this.EnsureForeignKeyOpen(table, fk);
                TurboDBManaged.Key key = fk.ParentTable.FindKeyForSpecification(fk.ParentIndexSpecification);
                if (key != null)
                  acc.Fields[3].SetString(key.Name, false);
                else 
                  acc.Fields[3].SetString("ERROR: Key in referenced table not found", false);
              }
              catch (Exception) {
                acc.Fields[3].SetString("ERROR!", false);
              }
              acc.Fields[4].SetString((fk.UpdateAction == ForeignKey.Action.Reject) ? "NoAction" : "Cascade", false);
              acc.Fields[5].SetString((fk.DeleteAction == ForeignKey.Action.Reject) ? "NoAction" : "Cascade", false);
              acc.Post();
            }
          }
        }
        acc.Dispose();
        userReferentialConstraintsTable.CommitChanges();
      }
    }
  }
}
