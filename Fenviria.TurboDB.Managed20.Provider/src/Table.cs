/*
 * Holds the in-memory schema of one TurboDB table (columns, keys, check constraints, foreign keys,
 * indexes) and implements the storage-independent record logic. Subclasses supply the page and
 * record I/O through abstract members. A record is a byte array laid out by
 * ColumnDefinition.BufferPos and BufferSize; the static SetRecordValue and GetRecordValue
 * overloads convert between that layout and .NET values, and an optional trailing flag byte per
 * column marks null. CalcIndexValue builds index values as a 4-byte record number followed by the
 * key column bytes; CompareIndexValues orders them for the IndexAccessor trees. Expressions,
 * defaults and check conditions read record data through recordFields, which normally point at
 * recBuffer and are redirected for a while with SetFieldBuffer. Schema changes require the Closed
 * state, which the constructor and Close set; Open moves the table to Open after the subclass's
 * InternalOpen.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;

using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Subclasses supply the name, record count, open state and all file access; this base keeps
    /// the schema lists, the shared working record and the comparison logic that the index trees
    /// call back into.
    /// </summary>
    internal abstract class Table : ITable {

		public int ColumnCount { 
			get { return columnDefinitions.Count; }
		}
        
        public ColumnDefinition GetColumnDef(int i){
			return columnDefinitions[i];
		}
        
        public int KeyCount {
			get { return keys.Count; }
		}
        
        public Key GetKey(int i){
            return keys[i];
        }
  
        /// <summary>
        /// Looked up on every access rather than cached, so it reflects keys added by CreateKey or
        /// removed by RemoveKey; CreateKey and FindPrimaryKey(byte[]) test it against null to mean
        /// the table has no primary key.
        /// </summary>
        public Key PrimaryKey {
            get { return keys.FindPrimaryKey(); }
        }
		
        /// <summary>
        /// Yields the keys one by one through an iterator, exposing them without handing out the
        /// KeyDefinitionList itself.
        /// </summary>
        public IEnumerable<Key> Keys{
            get{
                foreach (Key key in keys)
                    yield return key;
            }
        }

        internal abstract string Name { get; }
        internal abstract string LongName { get; }
        
        internal short TableLevel {
            get { return tableLevel; }
            set { tableLevel = value; }
        }
        
        /// <summary>
        /// Total byte length of one record, taken from the column list; CreateRecordBuffer
        /// allocates by it and NewRecord clears that many bytes.
        /// </summary>
        internal int RecordSize {
            get { return columnDefinitions.RecordSize; }
        }

        internal ColumnDefinition this[int index]{
            get{ return columnDefinitions[index]; }
        }

        /// <summary>
        /// Replacing the list is allowed only while the table is Closed; the new list is stored
        /// first and then validated by CheckColumnDefinitions, which also picks the record id
        /// column from it.
        /// </summary>
        internal ColumnDefinitionList ColumnDefinitions{
            get{ return columnDefinitions; }
            set{ AssertClosed(); columnDefinitions = value; CheckColumnDefinitions(); }
        }
        
        /// <summary>
        /// Appends without the closed-state, name and primary-key checks that CreateKey performs;
        /// the null test creates the list on demand, although the constructor already allocates
        /// one.
        /// </summary>
        internal void AddKey(Key key){
            if (keys == null) keys = new KeyDefinitionList(10);
            keys.Add(key);
        }
        
        /// <summary>
        /// Adds a key as a schema change: the table must be Closed, and the stored key is a clone,
        /// so later edits to the caller's object do not reach the table.
        /// </summary>
        internal void CreateKey(Key key){
            AssertClosed();
            // Create deep copy of index definition
            Key newKey = key.Clone();
            // An unnamed key gets a generated name based on the count before adding: with two keys
            // present, a unique key becomes sys_Unique3 and a primary key sys_Primary. A given
            // name must not clash with any key, check or foreign key.
            if (string.IsNullOrEmpty(newKey.Name))
                newKey.Name = CreateKeyName(newKey.IsPrimary, KeyCount + 1);
            else
                AssertConstraintNameUnique(newKey.Name);
            // A table holds at most one primary key, and every column of it must be non-nullable.
            if (newKey.IsPrimary) {
                if (keys.FindPrimaryKey() != null) {
                    // Table already has a primary key
                    throw new TurboDBException("Table '{0}' has already a primary key. Cannot add primary key '{1}'.", null, Name, newKey.Name);
                }
                if (!IsValidPrimaryKey(key))
                    throw new TurboDBException("Primary key '{0}' for table '{1}' must not contain nullable columns.", null, newKey.Name, Name);
            }
            // Add to list 
            AddKey(newKey);
        }
        
        internal void RemoveKey(Key key){
            keys.Remove(key);
        }
        
        internal List<CheckConstraint> Checks{
            get{ return checks; }
        }

        /// <summary>
        /// Check constraints share one name space with keys and foreign keys. An empty name is
        /// replaced by the first free CheckN: with Check1 and Check2 taken, the loop stops at i = 3
        /// and the check is named Check3. Unlike CreateKey, the caller's object itself is renamed
        /// and stored.
        /// </summary>
        internal void AddCheck(CheckConstraint check){
            AssertClosed();
            if (string.IsNullOrEmpty(check.Name)) {
                int i = 1;
                while (HasConstraintWithName(string.Format("Check{0}", i))) i++;
                check.Name = string.Format("Check{0}", i);
            }
            else AssertConstraintNameUnique(check.Name);
            checks.Add(check);
        }
        
        internal int ConstraintCount{
            get{ return checks.Count; }
        }
        
        internal CheckConstraint GetConstraint(int index){
            return checks[index];
        }

		internal int ForeignKeyCount{
			get{ return foreignKeys.Count; }
		}
        
        internal IEnumerable<ForeignKey> ForeignKeys{
            get{ return foreignKeys; }
        }

        /// <summary>
        /// Requires the Closed state. The table stores a new ForeignKey built from the argument's
        /// fields under the resolved name, not the argument itself; RemoveForeignKey removes
        /// through List.Remove, which relies on the element type's equality.
        /// </summary>
        internal void AddForeignKey(ForeignKey foreignKey){
            AssertClosed();
            string name;
            // A name is generated here only when it is null, as ForeignKey1, ForeignKey2 and so on
            // up to the first one no constraint of this table uses. Any other name, including an
            // empty one, goes through the uniqueness check.
            if (foreignKey.Name == null){
                // Create a satisfying constraint name
                int i = 1;
                while (HasConstraintWithName(string.Format("ForeignKey{0}", i)))
                    i++;
                name = string.Format("ForeignKey{0}", i);
            }
            else{
                AssertConstraintNameUnique(foreignKey.Name);
                name = foreignKey.Name;
            }
			if (foreignKeys == null)
                foreignKeys = new List<ForeignKey>(5);
			foreignKeys.Add(new ForeignKey(name, foreignKey.IndexSpecification, foreignKey.ParentTableName, foreignKey.ParentIndexSpecification, foreignKey.UpdateAction, foreignKey.DeleteAction));
		}
        
        internal void RemoveForeignKey(ForeignKey foreignKey){
            AssertClosed();
            foreignKeys.Remove(foreignKey);
        }

		internal ForeignKey GetForeignKey(int index){
            return foreignKeys[index];
        }
        
        /// <summary>
        /// Linear search by name that ignores case under the invariant culture; returns null when
        /// no index matches, which MakeIndexNameUnique relies on.
        /// </summary>
        internal Index GetIndex(string name){
            Index result = null;
            for (int i = 0; i < Indexes.Count; i++)
                if (string.Compare(Indexes[i].Name, name, StringComparison.InvariantCultureIgnoreCase) == 0){
                    result = Indexes[i];
                    break;
                }
            return result;
        }
        
        /// <summary>
        /// The first AutoInc column found by CheckColumnDefinitions, or null when the table has
        /// none. FindIndication and FindRecordId read record ids at its BufferPos, and NewRecord
        /// draws a new auto-increment value only when it is set.
        /// </summary>
        internal AutoIncColumnDefinition RecordIdColDef{
			get{ return recordIdColDef; }
		}

        /// <summary>
        /// True as soon as any index in Indexes is full-text; false for a table without indexes.
        /// </summary>
        internal bool HasFulltextIndex{
            get{
                bool result = false;
                foreach (Index index in Indexes)
                    if (index.IsFulltext){
                        result = true;
                        break;
                    }
                return result;
            }
        }

        /// <summary>
        /// The accessor fields stay null until a subclass assigns them; these properties then
        /// report null instead of throwing.
        /// </summary>
        internal Index RecordIdIndex{
            get{ return (recordIdIndex == null) ? null : recordIdIndex.Index; }
        }

        internal Index IndicationIndex{
            get{ return (indicationIndex == null) ? null : indicationIndex.Index; }
        }

		internal abstract int RecordCount { get; }

		internal abstract void Check();
		
        internal ILocker Locker{
            get{ return locker; }
        }

        /// <summary>
        /// Binds the parsed forms of the stored schema texts: column expressions first, then check
        /// search conditions, then foreign keys and link columns through the catalog. With force
        /// false, a text that fails to parse is passed over and left without its parsed form, so
        /// setup continues; with force true, the first failure propagates.
        /// </summary>
        internal void Setup(bool force){
            SqlParser parser = catalogServices.GetParser();
            // Setup expressions
            foreach (ColumnDefinition columnDef in ColumnDefinitions) {
                string expression = columnDef.ExpressionText;
                // Columns whose expression text is null or empty have nothing to parse.
                if (expression != null && expression != string.Empty) {
                    try {
                        parser.InitParsing(expression);
                        columnDef.SetExpression(parser.ParseExpression(), !columnDef.IsCalculated);
                        // AssertEndOfInput rejects text with trailing tokens after a complete
                        // expression; the catch then handles it like any other parse error.
                        parser.AssertEndOfInput();
                    }
                    catch (Exception) {
                        if (force) throw;
                    }
                }
            }
            // Setup serach conditions
            int i; string st;
            for (i = 0; i < ConstraintCount; i++)
                try {
                    // TurboDB 2 stored search conditions as expressions with leading '@'
                    st = GetConstraint(i).SearchConditionText;
                    // A leading '@' is stripped before parsing, so '@x > 0' is parsed as 'x > 0'.
                    // The length test keeps an empty text from being indexed.
                    if (st.Length > 0 && st[0] == '@') st = st.Remove(0, 1);
                    parser.InitParsing(st);
                    GetConstraint(i).SetSearchCondition(parser.ParseSearchCondition());
                }
                catch (Exception) {
                    if (force) throw;
                }
            // Setup link columns
            foreach (ForeignKey foreignKey in foreignKeys)
                catalogServices.LinkTable(this, foreignKey, force);
            foreach (ColumnDefinition columnDef in ColumnDefinitions)
                if (columnDef is LinkColumnDefinition)
                    catalogServices.LinkTable(this, (LinkColumnDefinition)columnDef, force);
        }

        /// <summary>
        /// Resolves references by name once the named table is available. Only foreign keys and
        /// link columns that are still unresolved (null) and whose target name matches table.Name
        /// under IsTdbIdentifierEqual are pointed at it; resolved ones are left alone.
        /// </summary>
        internal void LinkTo(Table table){
            foreach (ForeignKey foreignKey in foreignKeys)
                if (foreignKey.ParentTable == null && StringExtensions.IsTdbIdentifierEqual(foreignKey.ParentTableName, table.Name))
                    foreignKey.SetParentTable(table);
            foreach (ColumnDefinition columnDef in ColumnDefinitions) {
                LinkColumnDefinition linkColDef;
                if (columnDef is LinkColumnDefinition) {
                    linkColDef = (LinkColumnDefinition)columnDef;
                    if (linkColDef.LinkedTable == null && StringExtensions.IsTdbIdentifierEqual(linkColDef.LinkedTableName, table.Name))
                        linkColDef.SetLinkedTable(table);
                }
            }
        }

        /// <summary>
        /// Reverse of LinkTo: clears every reference that points at this exact instance (reference
        /// equality). The stored target name is not touched here, and LinkTo later matches on that
        /// name.
        /// </summary>
        internal void UnlinkFrom(Table table){
            foreach (ForeignKey foreignKey in foreignKeys)
                if (foreignKey.ParentTable == table)
                    foreignKey.SetParentTable(null);
            foreach (ColumnDefinition columnDef in ColumnDefinitions) {
                LinkColumnDefinition linkColDef;
                if (columnDef is LinkColumnDefinition) {
                    linkColDef = (LinkColumnDefinition)columnDef;
                    if (linkColDef.LinkedTable == table)
                        linkColDef.SetLinkedTable(null);
                }
            }
        }

        /// <summary>
        /// Evaluates either the default expressions (defaults true) or the calculated-column
        /// expressions (defaults false) against the given record and writes each result into it.
        /// This works because PrepareExpressions bound the expressions to recordFields: redirecting
        /// those fields with SetFieldBuffer makes the expressions read and write this record. The
        /// finally block points the fields back at recBuffer even when an expression throws.
        /// </summary>
        internal void CalcCalculatedFields(byte[] record, RecordBlob[] blobs, bool defaults){
            SetFieldBuffer(record, blobs);
            try{
                for (int i = 0; i < columnDefinitions.Count; i++){
                    ColumnDefinition columnDef = columnDefinitions[i];
                    if( (defaults && columnDef.HasDefaultExpression) || (!defaults && columnDef.IsCalculated)){
                        // A column whose expression is not valid stops the whole calculation, with
                        // the column, table and expression text in the message.
                        if(!columnDef.IsExpressionValid)
                            throw new TurboDBException("The expression for column '{0}' of table '{1}' is invalid:\n{2}\nIf it is written in TurboPL syntax, convert it to TurboSQL syntax.", null, columnDef.Name, this.Name, columnDef.ExpressionText);
                        columnDef.Expression.Calculate();                       
                        // Fields are indexed like columnDefinitions, because CreateRecordBuffer
                        // adds one field per column in the same order.
                        recordFields[i].Assign(columnDef.Expression.Value, false);
                    }
                }
            }
            finally{ SetFieldBuffer(recBuffer, null); }
        }       

        /// <summary>
        /// Returns true if at least one field of the table is a foreign key for the specifies parent table.
        /// </summary>
        internal bool RequiresTable(Table table){
            // Valid only on an open table. Returns true on the first link column or foreign key
            // whose resolved target is this exact instance, so references that LinkTo has not
            // resolved yet do not count.
            AssertOpen();
            foreach (ColumnDefinition columnDef in columnDefinitions) {
                if (columnDef is LinkColumnDefinition && ((LinkColumnDefinition)columnDef).LinkedTable == table)
                    return true;
            }
            foreach (ForeignKey fk in foreignKeys){
                if (fk.ParentTable == table)
                    return true;
            }
            return false;
        }

        internal List<Index> Indexes{
            get{ return indexes; }
        }
        
        /// <summary>
        /// The locker is stored before InternalOpen runs, so the subclass can use it while opening;
        /// if InternalOpen throws, the state is left as it was.
        /// </summary>
        internal void Open(ILocker locker, string password){
            this.locker = locker;
            InternalOpen(password);
            state = TableState.Open;
        }

        /// <summary>
        /// Empties the shared column list in place, so any holder of the ColumnDefinitions
        /// reference sees it empty, and marks the table Closed. Keys, checks, foreign keys and
        /// buffers are not touched here.
        /// </summary>
        internal virtual void Close(){
            columnDefinitions.Clear();
            state = TableState.Closed;
        }

        /// <summary>
        /// Binds each column expression to recordFields and the session services, then tries to
        /// give it the column's domain. It must run after CreateRecordBuffer has built
        /// recordFields. An expression that fails to prepare is passed over without error.
        /// </summary>
        internal void PrepareExpressions(){
            foreach (ColumnDefinition columnDef in columnDefinitions) {
                if (columnDef.Expression != null) {
                    try {
                        columnDef.Expression.Prepare(recordFields, null, catalogServices.SessionServices);
                        columnDef.Expression.TryForceDomain(columnDef.Domain);
                    }
                    catch (Exception) { }
                }
            }
        }
        
        internal abstract bool IsOpen { get; }

        internal abstract bool TryOpenIndex(Index index);
        
        internal abstract void EnsureIndexOpen(Index index);

        internal abstract void EnsureForeignKeyOpen(ForeignKey foreignKey);
        
        internal abstract void EnsureLinkOpen(LinkColumnDefinition linkColumnDefinition);

        internal abstract void EnsureCheckOpen(CheckConstraint check);
        
        internal abstract int GetCurrentRecordId();

        internal abstract void SetCurrentRecordId(int value);
        
        /// <summary>
        /// Pairs with RevertAutoInc, which NewRecord calls to give the value back when computing
        /// defaults fails.
        /// </summary>
        internal abstract void SetNewAutoInc(byte[] currentRecord);
        
        internal abstract void RevertAutoInc();

        /// <summary>
        /// Fills data with the record stored under record number recNo, using decrypter;
        /// FindIndication and FindRecordId pass recBuffer here.
        /// </summary>
        internal abstract void ReadRecord(int recNo, byte[] data, Encryption decrypter);
        
        internal abstract void ReadMemo(int pageNo, StringBuilder memo, int length);

        internal abstract void ReadWideMemo(int pageNo, StringBuilder memo, int length);

        internal abstract void ReadBlob(int pageNo, Blob blob);
        
        internal abstract void AppendRecord(byte[] data, RecordBlob[] longValues);
        
        internal abstract void ReplaceRecord(int recNo, byte[] prevData, byte[] newData, RecordBlob[] longValues);
        
        internal abstract void ReadReplaceRecord(int recNo, byte[] buffer, byte[] newData, RecordBlob[] longValues);
        
        internal abstract void DeleteRecord(int recNo, byte[] prevData);
        
        internal abstract void ReadDeleteRecord(int recNo, byte[] buffer);
        
        internal abstract void Clear();
        
        /// <summary>
        /// Constraint names form one name space across keys, check constraints and foreign keys,
        /// compared with IsTdbIdentifierEqual.
        /// </summary>
        private bool HasConstraintWithName(string constraintName){
            return FindKey(constraintName) != null || FindCheck(constraintName) != null || FindForeignKey(constraintName) != null;
        }

        internal abstract void CommitChanges();

        internal abstract void DiscardChanges();

        #region Private and Protected Types, Constructors, Properties, Fields
            
        protected TableState state;
        protected ICatalogServices catalogServices;
		/// <summary>
		/// Key definitions; CreateKey allows at most one primary key among them.
		/// </summary>
		protected KeyDefinitionList keys;
		protected List<CheckConstraint> checks;
		protected List<ForeignKey> foreignKeys;
		protected AutoIncColumnDefinition recordIdColDef;
		/// <summary>
		/// Accessor of the index whose entries carry a record id after the record number;
		/// FindIndication searches it and throws when it is null.
		/// </summary>
		protected IndexAccessor recordIdIndex;
		/// <summary>
		/// Accessor of the index whose column values form a record's readable indication.
		/// FindIndication falls back to the record id when it is null, and FindRecordId requires
		/// it.
		/// </summary>
		protected IndexAccessor indicationIndex;
		private short tableLevel = 0;
		/// <summary>
		/// The table's own working record. recordFields point at it by default, and every temporary
		/// SetFieldBuffer redirect ends by pointing them back here.
		/// </summary>
		protected byte[] recBuffer;
		/// <summary>
		/// One RecordField per column, in column order, built by CreateRecordBuffer; expressions
		/// and check conditions reach record data only through these fields.
		/// </summary>
		protected FieldList recordFields;
		private ColumnDefinitionList columnDefinitions;
		/// <summary>
		/// Open index trees, looked up by Index reference in FindIndexAccessor, GetIndexAccessor
		/// and FindPrimaryKey.
		/// </summary>
		protected List<IndexAccessor> indexAccessors = new List<IndexAccessor>(10);
		private List<Index> indexes;
		private ILocker locker = null;
		/// <summary>
		/// Both iterators are reused by every CompareIndexKeys call on this table and reset for
		/// each compared string level.
		/// </summary>
		private BufferStringIterator bufferStrIt1 = new BufferStringIterator();     // Iterates the strings for index value comparision
		private BufferStringIterator bufferStrIt2 = new BufferStringIterator();     // Iterates the strings for index value comparision

        /// <summary>
        /// Starts Closed so schema changes are allowed. All lists start empty, while recBuffer and
        /// recordFields stay null until CreateRecordBuffer runs.
        /// </summary>
        internal Table(ICatalogServices catalogServices){
            state = TableState.Closed;
            this.catalogServices = catalogServices;
			columnDefinitions = new ColumnDefinitionList();
			keys = new KeyDefinitionList(10);
			indexes = new List<Index>();
			checks = new List<CheckConstraint>(10);
			foreignKeys = new List<ForeignKey>(10);
        }
        
        protected void AssertOpen(){
            if (state != TableState.Open)
                throw new TurboDBException("Table '{0}' is not open.", null, Name);
        }
        
        /// <summary>
        /// Guards every schema change; any state other than Closed throws.
        /// </summary>
        protected void AssertClosed(){
            if (state != TableState.Closed)
                throw new TurboDBException("Table '{0}' is not open.", null, Name);
        }
        
        /// <summary>
        /// Returns the first key whose name matches under IsTdbIdentifierEqual, or null; FindCheck
        /// and FindForeignKey follow the same pattern for their lists.
        /// </summary>
        protected Key FindKey(string constraintName){
            Key result = null;
            foreach (Key key in keys)
                if (StringExtensions.IsTdbIdentifierEqual(key.Name, constraintName)) {
                    result = key;
                    break;
                }
            return result;
        }
        
        protected CheckConstraint FindCheck(string constraintName){
            CheckConstraint result = null;
            foreach (CheckConstraint check in checks)
                if (StringExtensions.IsTdbIdentifierEqual(check.Name, constraintName)) {
                    result = check;
                    break;
                }
            return result;
        }
        
        protected ForeignKey FindForeignKey(string constraintName){
            ForeignKey result = null;
            foreach (ForeignKey foreignKey in ForeignKeys)
                if (StringExtensions.IsTdbIdentifierEqual(foreignKey.Name, constraintName)) {
                    result = foreignKey;
                    break;
                }
            return result;
        }
        
        protected void AssertConstraintNameUnique(string constraintName){
            if (HasConstraintWithName(constraintName))
                throw new TurboDBException("Table '{0}' has already a constraint named '{1}'.", null, Name, constraintName);
        }
        
        /// <summary>
        /// Only unique-key names carry a number; every primary key is named sys_Primary, which is
        /// enough because CreateKey allows one primary key per table.
        /// </summary>
        protected string CreateKeyName(bool isPrimary, int keyIndex){
            string keyName;
            if (isPrimary)
                keyName = "sys_Primary";
            else
                keyName = string.Format("sys_Unique{0}", keyIndex);
            return keyName;
        }

        /// <summary>
        /// Walks the key's column indexes into columnDefinitions and fails on the first nullable
        /// column; a key without columns counts as valid.
        /// </summary>
        protected bool IsValidPrimaryKey(Key key){
            bool valid = true;
            foreach (int columnNo in key.Columns) {
                if (columnDefinitions[columnNo].Nullable) {
                    valid = false;
                    break;
                }
            }
            return valid;
        }

		/// <summary>
		/// Validates the whole column list after it is replaced: at most 1000 columns, every name 1
		/// to 128 characters long and unique, at most one AutoInc column, and no string column and
		/// no whole record wider than BaseTable.MaxRecordSize. It throws on the first violation
		/// found.
		/// </summary>
		protected internal void CheckColumnDefinitions(){
			// Check number of columns
			if (columnDefinitions.Count > 1000)
				throw new TurboDBBoundaryException("TurboDB tables cannot have more than 1000 columns.", null);
			// Check number of AutoInc-columns, check expressions
			AutoIncColumnDefinition autoIncColumnDef = null;
			// Check names
			foreach (ColumnDefinition columnDef in ColumnDefinitions) {
				if (columnDef.Name.Length <= 0)
					throw new TurboDBException("Column must have a name");
				if (columnDef.Name.Length > 128)
					throw new TurboDBException(string.Format("Column name {0} is too long", columnDef.Name));
				// FindColumn returns the first column with the name, so when a name occurs twice,
				// the second occurrence finds the first one and the check fails there.
				if (columnDefinitions.FindColumn(columnDef.Name) != columnDef)
					throw new TurboDBException(string.Format("The table already contains a column named {0}.", columnDef.Name));
				switch (columnDef.Domain.BaseType) {
					case TurboDBType.AutoInc:
						if (autoIncColumnDef != null)
							throw new TurboDBException("Table must not contain more than one AUTOINC column.");
						autoIncColumnDef = (AutoIncColumnDefinition)columnDef;
						break;
					case TurboDBType.String:
					case TurboDBType.WideString:
						if (columnDef.BufferSize > BaseTable.MaxRecordSize)
							throw new TurboDBException("String column {0} too large", null, columnDef.Name);
						break;
				}
			}
			// Check maximum record size
			if (columnDefinitions.RecordSize > BaseTable.MaxRecordSize)
				throw new TurboDBBoundaryException("Table schema is invalid: Row size exceeds maximum of {0} bytes", null, BaseTable.MaxRecordSize);
			// Determine record id column
			recordIdColDef = null;
			// Recomputed on every validation. It selects by ColumnType rather than Domain.BaseType
			// and stays null if no AutoInc column exists, which several record-id lookups test
			// for.
			foreach (ColumnDefinition columnDef in ColumnDefinitions) {
				if (columnDef.ColumnType == TurboDBType.AutoInc) {
					recordIdColDef = (AutoIncColumnDefinition)columnDef;
					break;
				}
			}
		}

		/// <summary>
		/// Allocates recBuffer at the current RecordSize and rebuilds recordFields bound to it.
		/// Both depend on the column list, so this has to run again after the columns change;
		/// PrepareExpressions binds to the field list made here.
		/// </summary>
		protected internal void CreateRecordBuffer(){
			recBuffer = new byte[this.RecordSize];
			recordFields = new FieldList();
			foreach (ColumnDefinition columnDef in ColumnDefinitions) {
				RecordField recordField = new RecordField(Name, columnDef, recBuffer, null);
				recordFields.Add(recordField);
			}
		}

        abstract internal Encryption CreateEncryption();

        abstract protected Encryption Crypter { get; }

        abstract protected void InternalOpen(string key);

		/// <summary>
		/// Writes an integer into the column's slot at the width of its type: one byte for Byte,
		/// Boolean and Enum, two for SmallInt, eight for LargeInt, and four for AutoInc, Integer,
		/// Link and the page numbers of Memo, Blob and WideMemo. Other types get no value bytes.
		/// </summary>
		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, long value) {
			switch (columnDefinition.ColumnType) {
				case TurboDBType.Byte:
				case TurboDBType.Boolean:
				case TurboDBType.Enum:
					Buffers.SetByte(record, columnDefinition.BufferPos, (byte)value);
					break;
				case TurboDBType.SmallInt:
					Buffers.SetInt16(record, columnDefinition.BufferPos, (short)value);
					break;
				case TurboDBType.AutoInc:
				case TurboDBType.Integer:
				case TurboDBType.Link:
				case TurboDBType.Memo:
				case TurboDBType.Blob:
				case TurboDBType.WideMemo:
					Buffers.SetInt32(record, columnDefinition.BufferPos, (int)value);
					break;
				case TurboDBType.LargeInt:
					Buffers.SetInt64(record, columnDefinition.BufferPos, value);
					break;
			}
			// For columns with a null flag, the last byte of the slot is set to 1 to mark the
			// value present; SetRecordDBNull writes 0 there, and GetRecordValue reads 0 as DBNull.
			// The same step ends every typed SetRecordValue overload.
			if (columnDefinition.HasUndefFlag)
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 1);
		}

		/// <summary>
		/// Only Float columns receive the eight-byte double; for other types only the presence flag
		/// is set.
		/// </summary>
		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, double value) {
			TurboDBType columnType = columnDefinition.ColumnType;
			if (columnType == TurboDBType.Float)
				Buffers.SetDouble(record, columnDefinition.BufferPos, value);
			if (columnDefinition.HasUndefFlag)
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 1);
		}

		/// <summary>
		/// Strings with MaxLength up to 255 are stored with a one-byte length prefix and longer
		/// ones with a two-byte prefix; WideString always uses the two-byte prefix with UTF-16
		/// text. GetRecordValue picks its reader by the same 255 limit.
		/// </summary>
		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, string value) {
			switch (columnDefinition.ColumnType) {
				case TurboDBType.String:
					int maxLength = ((StringColumnDefinition)columnDefinition).MaxLength;
					if (maxLength <= 255)
						Buffers.SetBPAnsiString(record, columnDefinition.BufferPos, value, maxLength);
					else
						Buffers.SetWPAnsiString(record, columnDefinition.BufferPos, value, maxLength);
					break;
				case TurboDBType.WideString:
					Buffers.SetWPUTF16String(record, columnDefinition.BufferPos, value, ((StringColumnDefinition)columnDefinition).MaxLength);
					break;
			}
			if (columnDefinition.HasUndefFlag)
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 1);
		}

		/// <summary>
		/// Time is stored by precision: 2 as an Int16 count of minutes, 3 and 4 as an Int32 count
		/// of milliseconds since midnight. DateTime takes eight bytes: the packed date followed by
		/// the milliseconds of the day. For 13:45:30.250, precision 2 stores 825 and precision 3
		/// stores 49530250.
		/// </summary>
		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, DateTime value) {
			switch (columnDefinition.ColumnType) {
				case TurboDBType.Time:
					byte precision = ((TimeColumnDefinition)columnDefinition).Precision;
					switch (precision) {
						case 2:
							Buffers.SetInt16(record, columnDefinition.BufferPos, (short)EncodeTurboDBTime(value, precision));
							break; 
						case 3:
						case 4:
							Buffers.SetInt32(record, columnDefinition.BufferPos, EncodeTurboDBTime(value, precision));
							break;
					}
					break;
				case TurboDBType.Date:
					Buffers.SetInt32(record, columnDefinition.BufferPos, EncodeTurboDBDate(value));
					break;
				case TurboDBType.DateTime:
					Buffers.SetInt32(record, columnDefinition.BufferPos, EncodeTurboDBDate(value));
					Buffers.SetInt32(record, columnDefinition.BufferPos + sizeof(int), EncodeTurboDBTime(value, 3));
					break;
				case TurboDBType.Integer:
					// Column contains date and time value.
					break;
			}
			if (columnDefinition.HasUndefFlag)
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 1);
		}
	
		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, Guid value) {
			TurboDBType columnType = columnDefinition.ColumnType;
			if (columnType == TurboDBType.Guid)
				Buffers.SetGuid(record, columnDefinition.BufferPos, value);
			if (columnDefinition.HasUndefFlag)
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 1);
		}

		internal static void SetRecordValue(byte[] record, ColumnDefinition columnDefinition, object value) {
			if (Convert.IsDBNull(value)) {
				SetRecordDBNull(record, columnDefinition);
			}
			else {
				switch (columnDefinition.ColumnType) {
					case TurboDBType.Byte:
					case TurboDBType.SmallInt:
					case TurboDBType.Boolean:
					case TurboDBType.Enum:
					case TurboDBType.Integer:
					case TurboDBType.AutoInc:
					case TurboDBType.LargeInt:
					case TurboDBType.Link:
					case TurboDBType.Memo:
					case TurboDBType.WideMemo:
					case TurboDBType.Blob:
						if (Convert.IsDBNull(value))
							SetRecordValue(record, columnDefinition, (long)0);
						else
							SetRecordValue(record, columnDefinition, Convert.ToInt64(value));
						break;
					case TurboDBType.Date:
					case TurboDBType.Time:
					case TurboDBType.DateTime:
						SetRecordValue(record, columnDefinition, Convert.ToDateTime(value));
						break;
					case TurboDBType.Float:
						SetRecordValue(record, columnDefinition, Convert.ToDouble(value));
						break;
					case TurboDBType.Guid:
						SetRecordValue(record, columnDefinition, ((Guid)value));
						break;
					case TurboDBType.String:
					case TurboDBType.WideString:
						SetRecordValue(record, columnDefinition, Convert.ToString(value));
						break;
					case TurboDBType.Relation:
						break;
				}
			}
		}

		/// <summary>
		/// Non-nullable columns reject null. With a null flag, only the flag byte is cleared and
		/// the value bytes stay as they were. Without one, null is a zeroed value for Enum, Date,
		/// DateTime and the four-byte reference types, and no bytes are written for any other type.
		/// </summary>
		internal static void SetRecordDBNull(byte[] record, ColumnDefinition columnDefinition) {
			if (!columnDefinition.Nullable)
				throw new TurboDBException(string.Format("Column '{0}' is not nullable", columnDefinition.Name));
			if (columnDefinition.HasUndefFlag) {
				Buffers.SetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1, 0);
			}
			else {
				switch (columnDefinition.ColumnType) {
					case TurboDBType.Enum:
						Buffers.SetByte(record, columnDefinition.BufferPos, 0);
						break;
					case TurboDBType.Date:
					case TurboDBType.Memo:
					case TurboDBType.Link:
					case TurboDBType.Blob:
					case TurboDBType.WideMemo:
						Buffers.SetInt32(record, columnDefinition.BufferPos, 0);
						break;
					case TurboDBType.DateTime:
						Buffers.SetInt64(record, columnDefinition.BufferPos, 0);
						break;
					case TurboDBType.AutoInc:
					case TurboDBType.Relation:
					case TurboDBType.Time:
					case TurboDBType.Integer:
					case TurboDBType.WideString:
						break;
				}
			}
		}

		/// <summary>
		/// Reads a column back as a boxed value of its natural type, or DBNull.Value when the flag
		/// byte is 0. Memo, Blob and WideMemo give their stored page number, not the content, which
		/// ReadLongValue fetches. Any exception while reading, such as a bad buffer position or an
		/// invalid decoded date, is rethrown as a TurboDBException naming the column.
		/// </summary>
		internal static object GetRecordValue(byte[] record, ColumnDefinition columnDefinition) {
			object result;
			try {
				if (columnDefinition.HasUndefFlag && Buffers.GetByte(record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1) == 0) 
					result = DBNull.Value;
				else {
					switch (columnDefinition.ColumnType) {
						case TurboDBType.String:
							if (((StringDomain)columnDefinition.Domain).MaxLength <= 255)
								result = Buffers.GetBPAnsiString(record, columnDefinition.BufferPos);
							else
								result = Buffers.GetWPAnsiString(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.WideString:
							result = Buffers.GetWPUTF16String(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Byte:
							result = Buffers.GetByte(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.SmallInt:
							result = Buffers.GetInt16(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.AutoInc:
						case TurboDBType.Link:
						case TurboDBType.Integer:
							result = Buffers.GetInt32(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.LargeInt:
							result = Buffers.GetInt64(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Float:
							result = Buffers.GetDouble(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Time:
							// Precision 2 or less is read as Int16 minutes and anything higher as
							// Int32 milliseconds, matching how SetRecordValue wrote it.
							if (((TimeColumnDefinition)columnDefinition).Precision <= 2)
								result = DecodeTurboDBTime(Buffers.GetInt16(record, columnDefinition.BufferPos), 2);
							else
								result = DecodeTurboDBTime(Buffers.GetInt32(record, columnDefinition.BufferPos), 3);
							break;
						case TurboDBType.Date:
							result = DecodeTurboDBDate(Buffers.GetInt32(record, columnDefinition.BufferPos));
							break;
						// The packed date is decoded first, then the milliseconds of the day,
						// stored in the following four bytes, are added to it.
						case TurboDBType.DateTime:
							result = DecodeTurboDBDate(Buffers.GetInt32(record, columnDefinition.BufferPos));
							result = ((DateTime)result).AddMilliseconds(Buffers.GetInt32(record, columnDefinition.BufferPos + sizeof(int)));
							break;
						case TurboDBType.Boolean:
							result = Buffers.GetByte(record, columnDefinition.BufferPos) != 0;
							break;
						case TurboDBType.Enum:
							result = Buffers.GetByte(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Guid:
							result = Buffers.GetGuid(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Memo:
						case TurboDBType.Blob:
						case TurboDBType.WideMemo:
							result = Buffers.GetInt32(record, columnDefinition.BufferPos);
							break;
						case TurboDBType.Relation:
							throw new TurboDBException("Not yet implemented");
						default:
							result = null;
							break;
					}
				}
			}
			catch (Exception e) {
				throw new TurboDBException("Value of row '{0}' is invalid, probably the table contains corrupt data", e, columnDefinition.Name);
			}
			return result;
		}

		/// <summary>
		/// Gives the smallest or largest value a column can hold, for use as a range bound. A
		/// nullable column's lower bound is null, because CompareIndexKeys orders an undefined
		/// value before every defined one. String upper bounds are MaxLength copies of one fixed
		/// character; Memo, Blob, Relation and unknown types have no bound and give null.
		/// </summary>
		internal object GetExtremeValue(ColumnDefinition columnDefinition, bool upper) {
			object result;
			if (!upper && columnDefinition.Nullable)
				return null;
			switch (columnDefinition.ColumnType) {
				case TurboDBType.String:
				case TurboDBType.WideString:
					if (upper) result = new string('þ', ((StringDomain)columnDefinition.Domain).MaxLength);
					else result = string.Empty;
					break;
				case TurboDBType.AutoInc:
					if (upper) result = int.MaxValue;
					else result = 1;
					break;
				case TurboDBType.Boolean:
					if (upper) result = true;
					else result = false;
					break;
				case TurboDBType.Date:
					if (upper) result = new DateTime(9999, 12, 31);
					else result = new DateTime(1, 1, 1);
					break;
				case TurboDBType.DateTime:
					if (upper) result = new DateTime(9999, 12, 31, 23, 59, 59, 999);
					else result = new DateTime(1, 1, 1, 0, 0, 0, 0);
					break;
				case TurboDBType.Enum:
					// Enum values start at 1, so the upper bound is the number of enum values.
					if (upper) result = ((EnumColumnDefinition)columnDefinition).EnumValueCount;
					else result = 1;
					break;
				case TurboDBType.Guid:
					if (upper) result = new Guid("{ffffffff-ffff-ffff-ffff-ffffffffffff}");
					else result = new Guid("{00000000-0000-0000-0000-000000000000}");
					break;
				case TurboDBType.SmallInt:
					if (upper) result = Int16.MaxValue;
					else result = Int16.MinValue;
					break;
				case TurboDBType.Integer:
					if (upper) result = Int32.MaxValue;
					else result = Int32.MinValue;
					break;
				case TurboDBType.LargeInt:
					if (upper) result = Int64.MaxValue;
					else result = Int64.MinValue;
					break;
				case TurboDBType.Link:
					if (upper) result = Int32.MaxValue;
					else result = 1;
					break;
				case TurboDBType.Float:
					if (upper) result = Double.MaxValue;
					else result = Double.MinValue;
					break;
				case TurboDBType.Time:
					if (upper) result = new DateTime(1, 1, 1, 23, 59, 59, 999);
					else result = new DateTime(1, 1, 1, 0, 0, 0, 0);
					break;
				case TurboDBType.Byte:
					if (upper) result = Byte.MaxValue;
					else result = Byte.MinValue;
					break;
				case TurboDBType.Memo:
				case TurboDBType.Blob:
				case TurboDBType.Relation:
				case TurboDBType.WideMemo:
					result = null;
					break;
				default:
					result = null;
					break;
			}
			return result;
		}

		/// <summary>
		/// Turns a comma-separated column list into a hierarchical index definition, one level per
		/// name in order, each taking the column's index, type and full buffer size. An unknown
		/// column name throws with the whole specification in the message.
		/// </summary>
		internal IndexVector ParseHierarchicalIndexSpec(string indexSpec){
			IndexVector indexVector = new IndexVector();
			string fieldName;
			int pos = 0;
			while (StringExtensions.SplitSeparatedList(indexSpec, ',', ref pos, out fieldName)) {
				ColumnDefinition columnDefinition = ColumnDefinitions.FindColumn(fieldName);
				if (columnDefinition == null)
					throw new TurboDBException(string.Format("Index definition '{0}' is invalid: Column '{1}' does not exist.", indexSpec, fieldName));
				indexVector.AddLevel((short)columnDefinition.ColumnIndex, columnDefinition.ColumnType, (short)columnDefinition.BufferSize, false);
			}
			return indexVector;
		}

		/// <summary>
		/// Reverses ParseHierarchicalIndexSpec for display. Level field numbers are one-based,
		/// hence the minus 1, and expression indexes return their expression text unchanged.
		/// </summary>
		internal string GetIndexSpec(IndexDefinition indexDefinition) {
			StringBuilder result = new StringBuilder(string.Empty);
			if (indexDefinition is IndexVector) {
				for (int i = 0; i < ((IndexVector)indexDefinition).Length; i++) {
					if (i > 0) result.Append(',');
					result.Append(ColumnDefinitions[((IndexVector)indexDefinition)[i].fieldNo - 1].Name);
				}
			} else {
				result.Append(((IndexExpression)indexDefinition).ExpressionText);
			}
			return result.ToString();
		}

		/// <summary>
		/// Joins the names of the key's columns with commas: columns 0 and 2 named A and C give
		/// "A,C". The trailing comma is dropped, and a key without columns gives an empty string.
		/// </summary>
		internal string GetKeyColumnNames(Key key){
			StringBuilder result = new StringBuilder();
			foreach (int columnIndex in key.Columns) {
				result.Append(columnDefinitions[columnIndex].Name);
				result.Append(",");
			}
			if (result.Length > 0) result.Remove(result.Length - 1, 1);
			return result.ToString();
		}     

		/// <summary>
		/// Fills indexValue with the record number in its first four bytes, followed by the key.
		/// For a hierarchical index, each level copies the first size bytes of its column slot; for
		/// an expression index, the expression result is written straight into indexValue.
		/// CompareIndexKeys and CompareIndexValues read exactly this layout.
		/// </summary>
		internal void CalcIndexValue(byte[] record, int recordNo, IndexDefinition definition, byte[] indexValue) {
			// Set Record-Nr
			Buffers.SetInt32(indexValue, 0, recordNo);
			if (definition is IndexVector) {
				// Process columns of the index vector.
				int pos = sizeof(int);
				// The loop ends early at the first level with a negative column index, leaving the
				// rest of indexValue as it was.
				for (int i = 0; i < ((IndexVector)definition).Length && ((IndexVector)definition)[i].ColumnIndex >= 0; i++) {
					ColumnDefinition cd = this[((IndexVector)definition)[i].ColumnIndex];
					Buffers.Copy(record, cd.BufferPos, indexValue, pos, ((IndexVector)definition)[i].size);
					pos += ((IndexVector)definition)[i].size;
					// When a level keeps only a prefix of a column that has a null flag, the flag
					// byte would be cut off. Its value is copied into the last byte of the level
					// so null-ness still compares correctly: a 21-byte slot indexed with size 11
					// has slot byte 20 copied into level byte 10.
					if (cd.HasUndefFlag && ((IndexVector)definition)[i].size < cd.BufferSize)
						Buffers.SetByte(indexValue, pos - 1, Buffers.GetByte(record, cd.BufferPos + cd.BufferSize - 1));
				}
			} else if (definition is IndexExpression) {
				// Set all fields to null, so if the field has no index expression, 
				// expressions cannot access column values by accident 
				SetFieldBuffer(record, null);
				// Set buffer to be used by the index field 
				((RecordField)((IndexExpression)definition).Field).SetBuffer(indexValue, null);
				// Whether or not the calculation succeeds, the finally block restores recordFields
				// to recBuffer and detaches the index field from indexValue.
				try {
					if (!((IndexExpression)definition).ColumnDefinition.IsExpressionValid)
						throw new TurboDBCalculationException(string.Format("The expression '{0}' for the calculated index is invalid.", ((IndexExpression)definition).ExpressionText), null);
					// Calculate expression
					((IndexExpression)definition).Expression.Calculate();
					((IndexExpression)definition).Field.Assign(((IndexExpression)definition).Expression.Value, true);
				} finally {
					SetFieldBuffer(recBuffer, null);
					// Clear buffer
					((RecordField)((IndexExpression)definition).Field).SetBuffer(null, null);
				}
			}
		}

		/// <summary>
		/// Builds a readable string from the index's column values, joined by separator. It reads
		/// through recordFields, so the values come from the buffer those fields are bound to; in
		/// FindIndication that is recBuffer, just filled by ReadRecord. Expression indexes throw.
		/// </summary>
		internal string CalcIndexString(byte[] record, IndexDefinition vector, char separator) {
			StringBuilder result = new StringBuilder();
			// Create a long string domain, which will never be cropped
			StringDomain strDomain = Domain.Domains.GetStringDomain(TurboDBType.WideString, int.MaxValue, false);

			if (vector is IndexVector) {
				for (int i = 0; i < ((IndexVector)vector).Length; i++) {
					if (i > 0) result.Append(separator);
					result.Append(recordFields[((IndexVector)vector)[i].ColumnIndex].GetString(true));
				}
			}
			else {
				// We would have to do this differently, if calculated fields were allowed in indexes
				throw new TurboDBException("Cannot calculate index string for calculated indexes.");
			}
			return result.ToString();
		}
		
		/// <summary>
		/// Walks the index tree in order and compares each entry with the next by key only,
		/// ignoring the record number. Equal keys sit next to each other in key order, so one equal
		/// pair is enough to report false. An empty tree counts as unique.
		/// </summary>
		internal bool CheckIsIndexUnique(IndexAccessor index) {
			bool result = true;
			int len = index.ValueSize;
			byte[] read1 = new byte[len], read2 = new byte[len];

			if (index.Tree.FindFirstValue(read1)) {
				// Any two neighbouring entries whose key columns compare equal mean duplicate keys.
				while (index.Tree.FindNextValue(read1, read2)) {
					if (CompareIndexKeys(read1, 0, read2, 0, index.Definition) == 0) {
						result = false;
						break;
					}
					// Swap the buffer-pointers
					byte[] tmp = read1;
					read1 = read2;
					read2 = tmp;
				}
			}
			return result;
		}

        /// <summary>
        /// Compares the key parts of two index values level by level, skipping the 4-byte record
        /// number at each offset. A level whose null flag byte is 0 sorts before any defined value,
        /// and two null levels compare equal. Results are clamped to -1, 0 or 1 and negated for
        /// descending levels, and the first level that differs decides. The signature matches the
        /// tree comparison callback, with param carrying the IndexDefinition.
        /// </summary>
        internal int CompareIndexKeys(byte[] value1, int offset1, byte[] value2, int offset2, object param) {
            int res = 0;
            IndexDefinition indexDef = (IndexDefinition)param;
            int pos1 = offset1 + sizeof(int);
            int pos2 = offset2 + sizeof(int);
            for (int i = 0; i < indexDef.Length; i++) {
                bool undef1, undef2;
                if (indexDef.HasUndefFlag(i)) {
                    undef1 = (Buffers.GetByte(value1, pos1 + indexDef.GetItemSize(i) - 1) == 0);
                    undef2 = (Buffers.GetByte(value2, pos2 + indexDef.GetItemSize(i) - 1) == 0);
                }
                else {
                    undef1 = false;
                    undef2 = false;
                }
                if (undef1 && undef2) res = 0;
                else if (undef1) res = -1;
                else if (undef2) res = 1;
                else {
                    switch (indexDef.GetColumnType(i)) {
                        case TurboDBType.AutoInc:
                        case TurboDBType.Integer:
                            res = ((IComparable<Int32>)Buffers.GetInt32(value1, pos1)).CompareTo(Buffers.GetInt32(value2, pos2));
                            // CompareTo is specified only by its sign, so the result is clamped to
                            // -1..1 like the other numeric branches.
                            if (res < -1) res = -1;
                            else if (res > 1) res = 1;
                            break;
                        case TurboDBType.Boolean:
                        case TurboDBType.Byte:
                        case TurboDBType.Enum:
                            res = ((IComparable<byte>)Buffers.GetByte(value1, pos1)).CompareTo(Buffers.GetByte(value2, pos2));
                            if (res < -1) res = -1;
                            else if (res > 1) res = 1;
                            break;
                        case TurboDBType.String:
                            // Long ANSI strings use a two-byte length prefix and short ones a
                            // single byte, matching how SetRecordValue stored them;
                            // TdbCompareStrings then compares through the shared iterators.
                            if (indexDef.IsLongAnsiString(i)) {
                                bufferStrIt1.Reset(value1, pos1, BufferStringIterator.Format.AnsiWordPrefixed);
                                bufferStrIt2.Reset(value2, pos2, BufferStringIterator.Format.AnsiWordPrefixed);
                            }
                            else {
                                bufferStrIt1.Reset(value1, pos1, BufferStringIterator.Format.AnsiBytePrefixed);
                                bufferStrIt2.Reset(value2, pos2, BufferStringIterator.Format.AnsiBytePrefixed);
                            }
                            res = StringExtensions.TdbCompareStrings(bufferStrIt1, bufferStrIt2, false);
                            break;
                        case TurboDBType.WideString:
                            bufferStrIt1.Reset(value1, pos1, BufferStringIterator.Format.WideWordPrefixed);
                            bufferStrIt2.Reset(value2, pos2, BufferStringIterator.Format.WideWordPrefixed);
                            res = StringExtensions.TdbCompareStrings(bufferStrIt1, bufferStrIt2, false);
                            break;
                        case TurboDBType.SmallInt:
                            res = ((IComparable<Int16>)Buffers.GetInt16(value1, pos1)).CompareTo(Buffers.GetInt16(value2, pos2));
                            if (res < -1) res = -1;
                            else if (res > 1) res = 1;
                            break;
                        case TurboDBType.LargeInt:
                            res = ((IComparable<Int64>)Buffers.GetInt64(value1, pos1)).CompareTo(Buffers.GetInt64(value2, pos2));
                            if (res < -1) res = -1;
                            else if (res > 1) res = 1;
                            break;
                        // These types are compared byte by byte over the level size.
                        case TurboDBType.Link:
                        case TurboDBType.Date:
                        case TurboDBType.Time:
                            res = Buffers.CompareBytes(value1, pos1, value2, pos2, indexDef.GetItemSize(i));
                            break;
                        // A Guid level is compared in pieces: a 4-byte unsigned value, three
                        // 2-byte unsigned values, then the last 6 bytes byte by byte, 16 bytes in
                        // all. Each later piece is compared only when all earlier ones are equal.
                        case TurboDBType.Guid:
                            res = ((IComparable<UInt32>)Buffers.GetUInt32(value1, pos1)).CompareTo(Buffers.GetUInt32(value2, pos2));
                            if (res == 0) {
                                UInt16 shortVal1 = Buffers.GetUInt16(value1, pos1 + sizeof(uint));
                                res = ((IComparable<UInt16>)shortVal1).CompareTo(Buffers.GetUInt16(value2, pos2 + sizeof(uint)));
                            }
                            if (res == 0) {
                                UInt16 shortVal1 = Buffers.GetUInt16(value1, pos1 + sizeof(int) + sizeof(ushort));
                                res = ((IComparable<UInt16>)shortVal1).CompareTo(Buffers.GetUInt16(value2, pos2 + sizeof(int) + sizeof(ushort)));
                            }
                            if (res == 0) {
                                res = ((IComparable<UInt16>)Buffers.GetUInt16(value1, pos1 + sizeof(int) + sizeof(ushort) + sizeof(ushort))).CompareTo(Buffers.GetUInt16(value2, pos2 + sizeof(int) + sizeof(ushort) + sizeof(ushort)));
                            }
                            if (res == 0) {
                                res = Buffers.CompareBytes(value1, pos1 + sizeof(int) + sizeof(ushort) + sizeof(ushort) + sizeof(ushort), value2, pos2 + sizeof(int) + sizeof(ushort) + sizeof(ushort) + sizeof(ushort), sizeof(ushort) + sizeof(uint));
                            }
                            if (res < -1) res = -1;
                            else if (res > 1) res = 1;
                            break;
                        // The first four bytes, the packed date, are compared byte by byte; the
                        // rest of the level, holding the time, is compared only on a tie.
                        case TurboDBType.DateTime:
                            res = Buffers.CompareBytes(value1, pos1, value2, pos2, (ushort)sizeof(uint));
                            if (res == 0)
                                res = Buffers.CompareBytes(value1, pos1 + sizeof(uint), value2, pos2 + sizeof(uint), indexDef.GetItemSize(i) - sizeof(uint));
                            break;
                        case TurboDBType.Float:
                            double val1 = Buffers.GetDouble(value1, pos1);
                            double val2 = Buffers.GetDouble(value2, pos2);
                            // Floats compare numerically; a NaN on either side gives 0, because
                            // both comparisons are false.
                            res = (val1 < val2) ? (short)-1 : (val1 > val2) ? (short)1 : (short)0;
                            break;
                        default:
                            res = 0;
                            break;
                    }
                }
                // Negation happens before the break below, so a descending level reverses its
                // order: a result of 1 becomes -1.
                if (indexDef.IsDescending(i)) res = (short)-res;
                // If values are the same, check next key, otherwise exit loop and return result.
                if (res != 0) break;
                // Levels sit back to back, so both positions advance by the level size to reach
                // the next level.
                pos1 += indexDef.GetItemSize(i);
                pos2 += indexDef.GetItemSize(i);
            }
            return res;
        }

        /// <summary>
        /// Compares two index values, 
        /// </summary>
        internal int CompareIndexValues(byte[] value1, int offset1, byte[] value2, int offset2, object param) {
            // Key order decides first; only equal keys fall back to comparing the four leading
            // record-number bytes, so entries of different records with the same key still differ.
            // CreateIndexAccessor installs this as the tree comparison for ordinary indexes.
            int res = CompareIndexKeys(value1, offset1, value2, offset2, param);
            // If index keys are the same, compare the record indexes
            if (res == 0)
                res = Buffers.CompareBytes(value1, offset1, value2, offset2, sizeof(int));
            return res;
        }

        /// <summary>
        /// Checks whether this table holds a record whose ownIndex key equals the leading levels of
        /// otherIndex taken from the other table's record. Both indexes must be hierarchical, and
        /// only the first min(level counts) levels are compared. If any copied value is null, the
        /// method answers true without searching.
        /// </summary>
        internal bool FindCorrespondingRecord(Index ownIndex, Table otherTable, Index otherIndex, byte[] record) {
            bool result = false;
            byte[] value = new byte[ownIndex.ValueSize];
            // Check implementation restrictions
            if (!(ownIndex.Definition is IndexVector) || !(otherIndex.Definition is IndexVector))
                throw new TurboDBException("Can only compare indexes which are both hierarchical.");
            // Create record for the "own" table and try to find the corresponding record
            byte[] tmpRecord = new byte[ColumnDefinitions.RecordSize];
            int length = Math.Min(((IndexVector)ownIndex.Definition).Length, ((IndexVector)otherIndex.Definition).Length);
            // An OverflowException while converting a value into this table's column type ends the
            // search with false.
            try{
                int i;
                object tmp;
                for (i = 0; i < length; i++) {
                    // Copy all fields of the index definition of the other index
                    tmp = Table.GetRecordValue(record, otherTable.ColumnDefinitions[((IndexVector)otherIndex.Definition)[i].ColumnIndex]);
                    // A null in the referencing columns counts as satisfied, so the tree search is
                    // skipped.
                    if (tmp == DBNull.Value) { result = true; break; }
                    Table.SetRecordValue(tmpRecord, ColumnDefinitions[((IndexVector)ownIndex.Definition)[i].ColumnIndex], tmp);
                }
                if(!result) {
                    // The search value carries record number 0. The entry the tree returns is
                    // accepted only when CompareIndexKeys finds its key equal.
                    CalcIndexValue(tmpRecord, 0, (IndexVector)ownIndex.Definition, value);
                    IndexAccessor tree = GetIndexAccessor(ownIndex);
                    if (tree.Tree.FindValue(value, tree.WorkBuffer1))
                        if (CompareIndexKeys(value, 0, tree.WorkBuffer1, 0, tree.Definition) == 0)
                            result = true;
                }
            } catch (OverflowException) { }
            return result;
        }

        /// <summary>
        /// Maps a record id to its readable indication. The record id index is searched for an
        /// entry with that id, and the record it points to is read into recBuffer. The indication
        /// is the indication index's column values joined by commas, or the record id as text when
        /// there is no indication index. Returns null when no entry has that id.
        /// </summary>
        internal string FindIndication(int recordId, Encryption crypter) {
            string result = null;
            if (recordIdIndex == null) throw new TurboDBException("Table {0} has no record id index", null, Name);
            // Search value layout: record number 0 in the first four bytes, then the record id as
            // the single key level.
            Buffers.SetInt32(recordIdIndex.WorkBuffer1, 0, 0);
            Buffers.SetInt32(recordIdIndex.WorkBuffer1, sizeof(int), recordId);
            if (recordIdIndex.Tree.FindValue(recordIdIndex.WorkBuffer1, recordIdIndex.WorkBuffer2))
                if (Buffers.GetInt32(recordIdIndex.WorkBuffer2, sizeof(int)) == recordId) {
                    // Read the table item
                    ReadRecord(Buffers.GetInt32(recordIdIndex.WorkBuffer2, 0), recBuffer, crypter);
                    // Get the Record Indication
                    if (indicationIndex == null)
                        result = Buffers.GetInt32(recBuffer, RecordIdColDef.BufferPos).ToString();
                    else
                        result = CalcIndexString(recBuffer, indicationIndex.Definition, ',');
                }
            return result;
        }

        /// <summary>
        /// Reverses FindIndication. Each comma-separated part of the indication is written into the
        /// matching indication column of recBuffer, and columns the indication does not supply are
        /// set to their minimum. The resulting key is then searched in the indication index. For
        /// example, "A" on a two-column indication fills the first column and sets the second to
        /// its minimum. Returns 0 when no key matches.
        /// </summary>
        internal int FindRecordId(string indication, Encryption crypter) {
            int result = 0;
            string fieldName;
            int pos;
            if (indicationIndex == null) throw new TurboDBException("Table {0} has no indication index", null, Name);
            // ------------------------------------------------------------------------------------------
            // 1) create record containing field values from the indication string
            pos = 0;
            for (int i = 0; i < ((IndexVector)indicationIndex.Definition).Length; i++) {
                if (StringExtensions.SplitSeparatedList(indication, ',', ref pos, out fieldName))
                    recordFields[((IndexVector)indicationIndex.Definition)[i].ColumnIndex].SetString(fieldName, true);
                else
                    recordFields[((IndexVector)indicationIndex.Definition)[i].ColumnIndex].SetToMinimum();
            }
            // ------------------------------------------------------------------------------------------
            // 2) search record with the same index value
            CalcIndexValue(recBuffer, 0, (IndexVector)indicationIndex.Definition, indicationIndex.WorkBuffer1);
            // The tree's result is accepted only when CompareIndexKeys confirms equal keys; its
            // leading record number then selects the record to read.
            if (indicationIndex.Tree.FindValue(indicationIndex.WorkBuffer1, indicationIndex.WorkBuffer2) && CompareIndexKeys(indicationIndex.WorkBuffer1, 0, indicationIndex.WorkBuffer2, 0, indicationIndex.Definition) == 0) {
                ReadRecord(Buffers.GetInt32(indicationIndex.WorkBuffer2, 0), recBuffer, crypter);
                result = Buffers.GetInt32(recBuffer, RecordIdColDef.BufferPos);
            }
            return result;
        }

        /// <summary>
        /// Looks up a record by primary key bytes. primaryKey must hold the key exactly as it
        /// follows the 4-byte record number in an index value, ValueSize - 4 bytes long. The key is
        /// placed after a zero record number and searched with FindKeyExact4, whose result is
        /// returned. The primary index accessor has to be in indexAccessors.
        /// </summary>
        internal int FindPrimaryKey(byte[] primaryKey) {
            if (PrimaryKey == null)
                throw new TurboDBException("Table '{0}' does not have a primary key.", null, Name);
            IndexAccessor primaryIndex = null;
            foreach (IndexAccessor indexAccessor in indexAccessors) {
                if (indexAccessor.Index == PrimaryKey.Index) {
                    primaryIndex = indexAccessor;
                    break;
                }
            }
            Buffers.SetInt32(primaryIndex.WorkBuffer1, 0, 0);
            Buffers.Copy(primaryKey, 0, primaryIndex.WorkBuffer1, 4, primaryIndex.ValueSize - 4);
            return primaryIndex.Tree.FindKeyExact4(primaryIndex.WorkBuffer1, primaryIndex.WorkBuffer2);
        }

		// ======================================================================================
		internal Index FindIndexForDefinition(IndexDefinition definition, bool exact, bool mustBeUnique, bool mustBeOpen) {
			// Returns the first index, in Indexes order, whose definition covers the requested one
			// and that passes the filters: it must be Open when mustBeOpen is set and unique when
			// mustBeUnique is set. Indexes without a definition never match, and null means none
			// qualifies.
			Index result = null;
			foreach (Index index in Indexes) {
				if (index.State == IndexState.Open || !mustBeOpen) {
					if (index.IsUnique || !mustBeUnique) {
						if (index.Definition != null && index.Definition.Covers(definition)) {
							result = index;
							break;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Resolves a comma-separated column list to an existing key with the same columns. An
		/// unknown column name gives null at once; otherwise the first key for which HasSameColumns
		/// holds is returned, or null.
		/// </summary>
		internal Key FindKeyForSpecification(string keySpecification) {
			Key result = null;
			Key key = new Key(false);
			int pos = 0;
			string columnName;
			while (StringExtensions.SplitSeparatedList(keySpecification, ',', ref pos, out columnName)) {
				ColumnDefinition columnDef = columnDefinitions.FindColumn(columnName);
				if (columnDef == null) {
					key = null;
					break;
				}
				key.AddColumn(columnDef.ColumnIndex);
			}
			if (key != null) {
				foreach (Key columnDomain in keys) {
					if (columnDomain.HasSameColumns(key)) {
						result = columnDomain;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Prepares a fresh record: every byte is zeroed, a new auto-increment value is drawn when
		/// newAuto is set and the table has a record id column, and the default expressions are
		/// computed into the record. If computing defaults throws, RevertAutoInc gives the drawn
		/// value back.
		/// </summary>
		internal void NewRecord(byte[] record, RecordBlob[] blobs, bool newAuto) {
			Buffers.Initialize(record, 0, 0, RecordSize);
			if (newAuto && RecordIdColDef != null)
				SetNewAutoInc(record);
			SetFieldBuffer(record, blobs);
			try {
				try {
					CalcCalculatedFields(record, blobs, true);
				}
				catch (Exception) {
					RevertAutoInc();
				}
			}
			finally { SetFieldBuffer(recBuffer, null); }
		}

		/// <summary>
		/// Evaluates every check constraint against the given record through recordFields. It
		/// throws a constraint violation naming the first check whose condition is not
		/// LogicalValue.True. Each check is made ready by EnsureCheckOpen before use, and
		/// recordFields go back to recBuffer afterwards in every case.
		/// </summary>
		internal void AssertChecksValid(byte[] record, RecordBlob[] blobs) {
			SetFieldBuffer(record, blobs);
			try {
				for (int i = 0; i < checks.Count; i++) {
					EnsureCheckOpen(GetConstraint(i));
					if (GetConstraint(i).SearchCondition.Evaluate() != LogicalValue.True)
						throw new TurboDBConstraintViolationException(GetConstraint(i).Name, GetConstraint(i).SearchConditionText, null);
				}
			}
			finally { SetFieldBuffer(recBuffer, null); }
		}

		/// <summary>
		/// Loads the content of one Memo, Blob or WideMemo column into longValues at the same
		/// column index, creating the holder first if needed. The record slot holds a page number;
		/// 0 or less means no stored content and leaves the holder as it was. longValues must be
		/// long enough for every column index.
		/// </summary>
		internal void ReadLongValue(byte[] record, RecordBlob[] longValues, short columnIndex) {
			int pageNo;
			switch (columnDefinitions[columnIndex].Domain.BaseType) {
				case TurboDBType.Memo:
					if (longValues[columnIndex].memo == null) longValues[columnIndex].memo = new StringBuilder();
					pageNo = Buffers.GetInt32(record, columnDefinitions[columnIndex].BufferPos);
					if (pageNo > 0) ReadMemo(pageNo, longValues[columnIndex].memo, -1);
					break;
				case TurboDBType.Blob:
					if (longValues[columnIndex].blob == null) longValues[columnIndex].blob = new Blob();
					pageNo = Buffers.GetInt32(record, columnDefinitions[columnIndex].BufferPos);
					if (pageNo > 0) ReadBlob(pageNo, longValues[columnIndex].blob);
					break;
				case TurboDBType.WideMemo:
					if (longValues[columnIndex].memo == null) longValues[columnIndex].memo = new StringBuilder();
					pageNo = Buffers.GetInt32(record, columnDefinitions[columnIndex].BufferPos);
					if (pageNo > 0) ReadWideMemo(pageNo, longValues[columnIndex].memo, -1);
					break;
			}
		}

		/// <summary>
		/// Calls ReadLongValue for each Memo, Blob and WideMemo column, so longValues needs one
		/// slot per column.
		/// </summary>
		internal void ReadLongValues(byte[] record, RecordBlob[] longValues){
			for (short i = 0; i < this.ColumnCount; i++) {
				switch (columnDefinitions[i].Domain.BaseType) {
					case TurboDBType.Memo:
					case TurboDBType.Blob:
					case TurboDBType.WideMemo:
						ReadLongValue(record, longValues, i);
						break;
				}
			}
		}

		// =========================================================================================================
		private static DateTime DecodeTurboDBDate(int date){
			// Dates are packed with the day in the low 5 bits, the month in the next 4 and the
			// year from bit 9 up. Zero or a negative value, as SetRecordDBNull writes for Date
			// columns, decodes as DateTime.MinValue.
			if (date <= 0) return DateTime.MinValue;
			return new DateTime(date >> 9, (date >> 5) & 0x000F, date & 0x001F);
		}
		
		/// <summary>
		/// Packs with the layout DecodeTurboDBDate unpacks: year shifted left by 9, month by 5, day
		/// in the low bits.
		/// </summary>
		private static int EncodeTurboDBDate(DateTime date){
			return (date.Year << 9) | (date.Month << 5) | date.Day;
		}
		
		/// <summary>
		/// Precision 2 or less counts minutes and higher precision counts milliseconds, added to
		/// DateTime.MinValue so that only the time of day carries information.
		/// </summary>
		private static DateTime DecodeTurboDBTime(int time, byte precision) {
			DateTime result = DateTime.MinValue;
			// Set clock time
			if (precision <= 2)
				result = result.AddMinutes(time);
			else
				result = result.AddMilliseconds(time);
			return result;
		}
		
		/// <summary>
		/// Minutes since midnight at precision 2; at precision 3 and above the count goes down to
		/// milliseconds. For 01:02:03.004 that is 62 minutes, then (62*60+3)*1000+4 = 3723004.
		/// </summary>
		private static int EncodeTurboDBTime(DateTime time, byte precision){
			int result = time.Hour * 60 + time.Minute;
			if (precision >= 3)
				result = (result * 60 + time.Second) * 1000 + time.Millisecond;
			return result;
		}
        #endregion

		#region [Private] Methods
		/// <summary>
		/// Points every record field at another record and blob array. Callers that redirect
		/// temporarily restore recBuffer with null blobs in a finally block, so expressions do not
		/// go on reading a caller's buffer.
		/// </summary>
		protected void SetFieldBuffer(byte[] recBuffer, RecordBlob[] blobs) {
			foreach (Field field in recordFields)
				((RecordField)field).SetBuffer(recBuffer, blobs);
		}

		/// <summary>
		/// Adds a string to indexName, to guarantee that the index name is unique.
		/// </summary>
		protected string MakeIndexNameUnique(string indexName) {
			// Tries the name as given, then with _1, _2 and so on: if "Idx" and "Idx_1" exist in
			// any letter case, since GetIndex ignores case, the result is "Idx_2".
			int i = 0; string postfix = "";
			while (GetIndex(indexName + postfix) != null) {
				++i;
				postfix = string.Format("_{0}", i);				
			}
			return indexName + postfix;
		}

		/// <summary>
		/// Builds a non-primary key from the levels of a hierarchical index, turning their
		/// one-based field numbers into column indexes.
		/// </summary>
		private Key CreateKey(IndexVector indexVector){
			Key key = new Key(false);
			for (int i = 0; i < indexVector.Length; i++)
				key.AddColumn(indexVector[i].fieldNo - 1);
			return key;
		}

        /// <summary>
        /// Creates the tree accessor for an index after making sure the subclass has it open.
        /// Ordinary indexes compare entries with CompareIndexValues; full-text indexes need their
        /// dictionary table from the catalog and use their own comparison. If the dictionary cannot
        /// be attached, the half-built accessor is disposed before the exception is rethrown.
        /// </summary>
        internal IndexAccessor CreateIndexAccessor(Index index){
            EnsureIndexOpen(index);
            IndexAccessor result;
            if (index.IsFulltext){
                result = new FulltextIndex(index);
                try{
                    string dictTableName = ((FulltextIndexDefinition)index.Definition).DictionaryTableName;
                    Table dictTable = catalogServices.GetTable(dictTableName, false);
                    if (dictTable == null)
                        throw new TurboDBException("Dictionary table '{0}' for full-text index '{1}' not found.", null, dictTableName, index.Name);
                    ((FulltextIndex)result).Dictionary = dictTable;
                    result.Tree.CompareEvent += new ValueCompareEvent(((FulltextIndex)result).CompareFulltextIndexValues);
                }
                catch (Exception){
                    result.Dispose();
                    throw;
                }
            }
            else {
                result = new IndexAccessor(index);
                result.Tree.CompareEvent += new ValueCompareEvent(this.CompareIndexValues);
            }
            return result;
        }

        /// <summary>
        /// Accessors are matched by Index reference; null when the index has none.
        /// </summary>
        protected IndexAccessor FindIndexAccessor(Index index) {
            IndexAccessor result = null;
            foreach (IndexAccessor accessor in indexAccessors)
                if (accessor.Index == index) {
                    result = accessor;
                    break;
                }
            return result;
        }

        /// <summary>
        /// Unlike FindIndexAccessor, an index without an accessor is an error here, and the index's
        /// own LostException is thrown.
        /// </summary>
        protected IndexAccessor GetIndexAccessor(Index index) {
            IndexAccessor result = FindIndexAccessor(index);
            if (result == null)
                throw index.LostException;
            return result;
        } 
		#endregion

    }
}
