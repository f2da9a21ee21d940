/*
 * Defines two index definitions. IndexVector is a list of up to 256 levels, each holding a column,
 * a key size, a direction and a type, and IndexExpression is a single-level key computed from an
 * expression. Each is filled either from an index-file header by Read or by the caller (column
 * names or numbers, or an expression), and then bound to the table's columns by Prepare, which
 * completes the per-level data that the type, size, undefined-flag and long-string queries return.
 * Write emits the same layout Read consumes. Covers tells whether one definition can serve for
 * another, and Copy clones the levels or the expression, leaving a cloned expression unprepared.
 */
using System;
using Fenviria.Utilities;
using mv = Fenviria.TurboDBManaged;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// A system defined index specified through a fix list of column index/ size pairs
    /// </summary>
    internal class IndexVector : IndexDefinition
    {

        /// <summary>
        /// Created lazily by Empty and then handed to every caller as the same object, so AddLevel
        /// or Clear on it changes it for all of them.
        /// </summary>
        private static IndexVector	empty = null;

        /// <summary>
        /// A fixed array of capacity slots of which only the first length are in use.
        /// IndexVectorItem is a struct, so levels are changed in place through items[i].
        /// </summary>
        private IndexVectorItem[] items;
        private short length;
        private short capacity;
        
        internal static IndexVector Empty 
        { 
            get 
            {
                if (empty == null)
                {
                    empty = new IndexVector();
                }
                return empty; 
            }
        }

        /// <summary>
        /// Create new index of length 0
        /// </summary>
        public IndexVector()
        {
            // The array never grows: AddLevel throws once all 256 slots are used, and Read rejects
            // a level count above this.
            capacity = 256;
            items = new IndexVectorItem[capacity];
        }

        /// <summary>
        /// Create copy of source (implementation of ICloneable::Clone)
        /// </summary>
        public IndexVector(IndexVector source, bool dummy)
        {
            // Gives the copy its own array of the same capacity and copies each used level through
            // IndexVectorItem.Copy.
            capacity = source.capacity;
            length = source.length;
            items = new IndexVectorItem[capacity];
            for (int i = 0; i < source.Length; i++)
            {
                items[i] = source.items[i].Copy();
            }
        }

        /// <summary>
        /// Clone (implementation of ICloneable::Clone)
        /// </summary>
        public override IndexDefinition Copy()
        {
            return new IndexVector(this, true);
        }

        #region IndexDefinition Members

        public override Int16 Length
        {
            get { return length; }
        }

        /// <summary>
        /// These per-level accessors read items[level] without checking level against Length; slots
        /// between Length and capacity hold leftover or default values.
        /// </summary>
        public override TurboDBType GetColumnType(int level)
        {
            return items[level].dataType;
        }

        public override bool IsLongAnsiString(int level)
        {
            return items[level].isLongAnsiString;
        }
        
        public override bool HasUndefFlag(int level)
        {
            return items[level].hasUndefFlag;
        }

        public override short GetItemSize(int level)
        {
            return items[level].size;
        }

        public override bool IsDescending(int level)
        {
            return items[level].descending;
        }

        /// <summary>
        /// Returns a copy of the struct, so assigning to its fields does not change the vector.
        /// </summary>
        internal IndexVectorItem this[int index]
        {
            get { return items[index]; }
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Only resets the count. Old slot contents stay until AddLevel or Read overwrites them,
        /// and AddLevel by column index leaves a reused slot's columnName as it was.
        /// </summary>
        internal void Clear()
        {
            length = 0;
        }

        internal short Capacity
        {
            get { return capacity; }
        }

        internal short GetColumnIndex(int i)
        {
            return items[i].ColumnIndex;
        }

        #endregion

        /// <summary>
        /// Sum of the level sizes; for example, levels of 4 and 22 bytes give 26. Before Prepare, a
        /// level added with size 0 contributes 0.
        /// </summary>
        public override Int16 GetKeySize()
        {
            Int16 result = 0;
            for (int i = 0; i < this.Length; i++)
            {
                result += this.GetItemSize(i);
            }
            return result;
        }

        #region internal IndexVectorItem

        /// <summary>
        /// One level of a vector. fieldNo stores the column index plus one, so 0 means the level is
        /// known only by columnName until Prepare resolves it.
        /// </summary>
        internal struct IndexVectorItem
        {
            // copy constructor (dummy parameter required by syntax)
            internal IndexVectorItem(IndexVectorItem source, bool dummy)
            {
                columnName = source.columnName;
                fieldNo = source.fieldNo;
                descending = source.descending;
                hasUndefFlag = source.hasUndefFlag;
                dataType = source.dataType;
                isLongAnsiString = source.isLongAnsiString;
                size = source.size;
            }

            internal IndexVectorItem Copy()
            {
                return new IndexVectorItem(this, true);
            }
          
            /// <summary>
            /// Unknown until Prepare takes the column's type, unless AddLevel or Read supplied a
            /// type.
            /// </summary>
            internal TurboDBType dataType;
            internal Int16 size;          // preferred index size (actual size is normally taken from the primary column)
            internal string columnName;
            internal Int16 fieldNo;        // column index + 1
            internal bool descending;
            internal bool hasUndefFlag;
            internal bool isLongAnsiString;

            /// <summary>
            /// Removes the +1 offset from fieldNo, first masking off bit 15 when fieldNo is
            /// negative. fieldNo 3 gives column 2, fieldNo 0 gives -1, and fieldNo -32765 (bits
            /// 0x8003) gives 2.
            /// </summary>
            internal Int16 ColumnIndex 
            { 
                get 
                {
                    if (fieldNo < 0)
                        return (Int16)(((UInt16)fieldNo & ~0x8000) - 1);
                    return (Int16)(fieldNo - 1);
                } 
            }
        }

        #endregion

        /// <summary>
        /// Passes Unknown as the type, so Prepare later takes the type from the column.
        /// </summary>
        internal void AddLevel(Int16 columnIndex, Int16 size, bool descending)
        {
            AddLevel(columnIndex, TurboDBType.Unknown, size, descending);
        }

        /// <summary>
        /// fieldNo 0 makes Prepare look the column up by this name, and a size of 0 or less is
        /// replaced with the column's buffer size during Prepare.
        /// </summary>
        internal void AddLevel(string columnName, Int16 size, bool descending)
        {
            if (length >= capacity)
            {
                throw new TurboDBException("Hierarchical index is restricted to a maximum of {0} levels.", null, capacity);
            }
            items[length].fieldNo = 0;
            items[length].size = size;
            items[length].dataType = TurboDBType.Unknown;
            items[length].columnName = columnName;       // unknown type: will be typed later
            items[length].descending = descending;
            ++length;
        }

        /// <summary>
        /// Stores columnIndex + 1 in fieldNo. The name is not set here; Prepare fills it from the
        /// table.
        /// </summary>
        internal void AddLevel(Int16 columnIndex, TurboDBType type, Int16 size, bool descending)
        {
            if (length >= capacity)
            {
                throw new TurboDBException("Hierarchical index is restricted to a maximum of {0} levels.", null, capacity);
            }
            items[length].fieldNo = (Int16)(columnIndex + 1);
            items[length].size = size;
            items[length].dataType = type;
            items[length].descending = descending;
            ++length;
        }

        /// <summary>
        /// Compares against columnName only, so a level added by column index matches only after
        /// Prepare has filled in its name.
        /// </summary>
        public override bool RefersTo(string columnName)
        {
            bool result = false;
            // Iterates only the first length slots, so slots beyond the used levels are ignored.
            for (int i = 0; i < length; i++)
            {
                IndexVectorItem item = items[i];
                if (item.columnName.IsTdbIdentifierEqual(columnName))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public override void Parse(SqlParser parser)
        {
            // a vector index has not to be parsed
        }

        /// <summary>
        /// Joins the levels with commas, using the column name or, when there is none, the column
        /// index, and appends DESC for descending levels. Columns A ascending and B descending give
        /// "A,B DESC"; the final Remove drops the comma left after the last level.
        /// </summary>
        public override string SqlText
        {
            get
            {
                System.Text.StringBuilder tmpSqlText = new System.Text.StringBuilder();
                for (int i = 0; i < this.length; i++)
                {
                    if (this.items[i].columnName == null)
                    {
                        tmpSqlText.Append(this.items[i].ColumnIndex.ToString());
                    }
                    else
                    {
                        tmpSqlText.Append(this.items[i].columnName);
                    }
                    if (this.items[i].descending)
                    {
                        tmpSqlText.Append(" DESC");
                    }
                    tmpSqlText.Append(",");
                }
                tmpSqlText.Remove(tmpSqlText.Length - 1, 1);
                return tmpSqlText.ToString();
            }
        }
              
        /// <summary>
        /// Binds each level to a table column. A level known only by name gets its fieldNo from the
        /// lookup, a level known by number gets the column's name, and an Unknown type or a size of
        /// 0 or less is taken from the column. It then rejects incompatible levels and types that
        /// CanIndex refuses, and finally copies the undefined flag and marks String columns longer
        /// than 255 characters as long ANSI strings.
        /// </summary>
        public override void Prepare(ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices)
        {
            for (int i = 0; i < length; ++i)
            {
                ColumnDefinition column;
                // fieldNo 0 marks a level added by name; negative values also take the name
                // lookup.
                if (items[i].fieldNo <= 0)
                {
                    column = columnDefinitions.FindColumn(items[i].columnName);
                    if (column == null)
                    {
                        throw new TurboDBException("'{0}' is not a valid column reference in index.", null, items[i].columnName);
                    }
                    items[i].fieldNo = (Int16)(column.ColumnIndex + 1);
                }
                else
                {
                    column = columnDefinitions[items[i].ColumnIndex];
                    items[i].columnName = column.Name;
                }
                if (items[i].dataType == TurboDBType.Unknown)
                {
                    items[i].dataType = column.ColumnType;
                }
                if (items[i].size <= 0)
                {
                    items[i].size = (Int16)column.BufferSize;
                }
                // For a level read from a file, type and size come from the file, so a column
                // whose type differs, or whose buffer is smaller than the stored size, fails here.
                // A column index outside the record context fails as well.
                if (items[i].ColumnIndex >= context.Count || items[i].dataType != column.ColumnType || items[i].size > column.BufferSize)
                {
                    throw new TurboDBException("Index vector is not compatible with table structure");
                }
                if (!Index.CanIndex(items[i].dataType))
                    throw new TurboDBException("Index on column of type {0} is not supported.", null, ((Domain.Domains.GetDomain(items[i].dataType, true))).SqlText);
                items[i].hasUndefFlag = column.HasUndefFlag;
                items[i].isLongAnsiString = (column.ColumnType == TurboDBType.String && ((StringColumnDefinition)column).MaxLength > 255);
            }
        }

        /// <summary>
        /// Reads an Int16 level count, checked against 0 to capacity before any level is read. Each
        /// level then has an Int16 with fieldNo in its low 15 bits and the descending flag in bit
        /// 15, an Int16 size and one type byte decoded by Index.DecodeColumnType. For example, the
        /// word 0x8003 gives fieldNo 3 (column 2), descending. Names, undefined flags and
        /// long-string flags are not stored; Prepare supplies them.
        /// </summary>
        public override void Read(PageSite storage, ref int pos)
        {
            Int16 levelCount = storage.GetInt16(ref pos);
            if (levelCount < 0 || levelCount > capacity)
            {
                throw new TurboDBException("Index vector contains an invalid number of levels");
            }
            length = levelCount;
            for (int i = 0; i < length; ++i)
            {
                Int16 w = storage.GetInt16(ref pos);
                items[i].fieldNo = (Int16)(w & 0x7fff);
                items[i].descending = (w & 32768) == 32768;
                items[i].size = storage.GetInt16(ref pos);
                items[i].dataType = Index.DecodeColumnType(storage.GetByte(ref pos));
            };
        }

        /// <summary>
        /// Writes the layout Read expects. The count goes through the SetInt16 overload without
        /// ref, so pos is advanced by hand, and a descending level with fieldNo 3 is written as
        /// 0x8003.
        /// </summary>
        public override void Write(PageSite storage, bool longVector, ref int pos)
        {
            storage.SetInt16(pos, length);
            pos += (int)sizeof(Int16);
            for (int i = 0; i < length; ++i)
            {
                UInt16 u = (UInt16)items[i].fieldNo;
                if (items[i].descending)
                    u |= 1 << 15;
                storage.SetInt16(ref pos, (Int16)u);
                storage.SetInt16(ref pos, items[i].size);
                storage.SetByte(ref pos, Index.EncodeColumnType(items[i].dataType));
            }
        }
        
        /// <summary>
        /// True when the given vector is a prefix of this one: same columns, same direction, and
        /// sizes not exceeding ours unless our size is 0 or less. An empty vector gives false; a
        /// longer vector gives false.
        /// </summary>
        public override bool Covers(IndexDefinition definition)
        {
            bool result = false;
            if (definition is IndexVector)
            {
                IndexVector vector = (IndexVector)definition;
                // Walks both vectors in step and sets result only on reaching the other vector's
                // last level without a mismatch. This (A, B) covers (A) and (A, B) but not (B) or
                // (A, B, C). Data types are not compared.
                for (int i = 0; i < vector.Length && i < length; i++)
                {
                    if (items[i].fieldNo != vector.items[i].fieldNo
                        || items[i].size > 0 && (vector[i].size > items[i].size)
                        || items[i].descending != vector[i].descending)
                        break;
                    else if (i == vector.Length - 1)
                        result = true;
                }
            }
            return result;                
        }

        /// <summary>
        /// Returns the first level whose decoded column index matches, or -1 if none does; a vector
        /// on columns 4 then 1 gives 1 for column 1.
        /// </summary>
        internal int FindColumn(Int16 columnIndex)
        {
            int result = -1;
            for (int i = 0; i < this.length; i++)
            {
                if (columnIndex == this.items[i].ColumnIndex)
                {
                    result = i;
                    break;
                }
            }                    
            return result;
        }

        /// <summary>
        /// Unlike Covers, this requires equal length and the same fieldNo, size and type at every
        /// level. Direction is not compared, and two empty vectors count as the same.
        /// </summary>
        internal bool IsSameAs(IndexVector vector)
        {
            bool result = false;
            if (this.Length == vector.Length)
            {
                result = true;
                for (int i = 0; i < this.Length; i++)
                {
                    if (this.items[i].fieldNo != vector.items[i].fieldNo
                        || this.items[i].size != vector.items[i].size
                        || this.items[i].dataType != vector.items[i].dataType)
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A user defined, ASCII string based index.
    /// </summary>
    internal class IndexExpression : IndexDefinition
    {

        private Expression expression;
        private bool descending;
        /// <summary>
        /// Null until Read or Prepare creates it. Once it is set, SetExpression refuses changes,
        /// and the per-level accessors dereference it.
        /// </summary>
        private ColumnDefinition columnDefinition; // index value description
        /// <summary>
        /// Created only by Read, from the column definition Read builds; Prepare does not set it.
        /// </summary>
        private RecordField field;

        /// <summary>
        /// Create index with empty expression
        /// </summary>
        public IndexExpression()
        {
        }

        /// <summary>
        /// Create copy of source (implementation of ICloneable::Clone)
        /// </summary>
        public IndexExpression(IndexExpression source, bool dummy)
        {
            // expression.Clone: expression must not be an Entry, but an Expression!
            this.expression = source.expression.Clone();
            // The clone is unprepared, and columnDefinition is not copied, so the copy's Prepare
            // builds a fresh column definition from the compiled expression.
            this.expression.Unprepare();
        }

        /// <summary>
        /// Poor man's constructor: implementation of ICloneable::Clone
        /// </summary>
        public override IndexDefinition Copy()
        {
            return new IndexExpression(this, true);
        }

        public ColumnDefinition ColumnDefinition
        {
            get { return this.columnDefinition; }
        }

        public Field Field
        {
            get { return this.field; }
        }

        /// <summary>
        /// Set new expression text
        /// </summary>
        public void SetExpression(Expression expression)
        {
            // Read and Prepare both set columnDefinition, after which the expression can no longer
            // be replaced.
            if (this.columnDefinition != null)
            {
                throw new TurboDBException("Cannot modify index expression after preparation.");
            }
            this.expression = expression;
        }

        public void SetDescending(bool descending)
        {
            this.descending = descending;
        }

        /// <summary>
        /// Expression text
        /// </summary>
        public string ExpressionText {
            get { return expression.SqlText; } 
        }

        /// <summary>
        /// The expression.
        /// </summary>
        public Expression Expression 
        {
            get { return this.expression; }
        }

        #region IndexDefinition Members
        /// <summary>
        /// Always a single level, and every per-level method accepts only level 0.
        /// </summary>
        public override Int16 Length
        {
            get { return 1; }
        }

        public override TurboDBType GetColumnType(int level)
        {
            if (level != 0)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            return this.columnDefinition.ColumnType;
        }

        public override bool IsLongAnsiString(int level)
        {
            if (level != 0)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            // Casts the column definition to StringColumnDefinition and treats a MaxLength above
            // 255 as a long string.
            return (((StringColumnDefinition)this.columnDefinition).MaxLength > 255);
        }

        public override bool HasUndefFlag(int level)
        {
            if (level != 0)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            return this.columnDefinition.HasUndefFlag;
        }
        
        public override Int16 GetItemSize(int level)
        {
            if (level != 0)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            return (Int16)this.columnDefinition.BufferSize;
        }

        public override bool IsDescending(int level)
        {
            if (level != 0)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            return false;
        }

        /// <summary>
        /// Same value as GetItemSize(0): the buffer size of the result column.
        /// </summary>
        public override Int16 GetKeySize()
        {
            return (Int16)this.columnDefinition.BufferSize;
        }
        #endregion

        #region IndexDefinition Members

        /// <summary>
        /// Walks the expression tree with a visitor that has no scope name; a matching column
        /// reference anywhere in the tree counts.
        /// </summary>
        public override bool RefersTo(string columnName)
        {
            RefersToVisitor branch = new RefersToVisitor();
            branch.ScopeName = null;
            branch.ColumnName = columnName;
            this.expression.Traverse(branch);
            return branch.ColumnReference != null;
        }

        /// <summary>
        /// Re-parses the expression text that Read stored on the column definition and attaches the
        /// result to that definition, so Read must run first.
        /// </summary>
        public override void Parse(SqlParser parser)
        {
            parser.InitParsing(this.columnDefinition.ExpressionText);
            this.expression = parser.ParseExpression();
            this.columnDefinition.SetExpression(this.expression, false);
        }

        public override string SqlText
        {
            get { return this.expression.SqlText; }
        }

        /// <summary>
        /// Prepares the expression against the record context. The first time, it derives the key
        /// column from the compiled result's domain; later calls only check that the expression
        /// still converts to that column's domain.
        /// </summary>
        public override void Prepare(ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices)
        {
            if (this.expression == null)
                throw new TurboDBException("Cannot prepare unparsed calculated index.");
            this.expression.Prepare(context, null, catalogServices.SessionServices);
            if (this.columnDefinition == null)
            {
                // Creating the auto-index by its ASQL creation string causes an index that always 
                // can be NULL, as the value NULL is allowed at creation time to signal the auto-
                // creation of an index. The expression's value domain is derived from the 
                // compiled expression rather than the parsable one in order to get around this 
                // inconsistency and the additional problem that IIF expressions preserve their 
                // result type if one of the operands is homogenous (but not SmallInt).
                Domain dom = this.expression.Value.Domain;
                // An integer result other than LargeInt, such as SmallInt or Integer, is replaced
                // by the LargeInt domain. Any other domain, LargeInt included, is only swapped for
                // its nullable form when it is not already nullable.
                if (dom.IsIntegerType && dom.BaseType != TurboDBType.LargeInt)
                {
                    dom = Domain.Domains.GetDomain(TurboDBType.LargeInt, true);
                }
                else if (!dom.Nullable)
                {
                    dom = Domain.Domains.GetNullableDomain(this.expression.Value.Domain, true);
                }
                this.columnDefinition = ColumnDefinition.CreateColumnDefinition("", dom);
                // Sets the buffer position to sizeof(Int32), 4, the same position Read uses, so a
                // column built here matches one rebuilt from the file.
                this.columnDefinition.SetBufferPos(sizeof(Int32));
                this.columnDefinition.SetExpression(this.expression, false);
            }
            else 
            { 
                if (!this.expression.Domain.CanConvertTo(this.columnDefinition.Domain))
                {
                    throw new TurboDBException("Calculated index is not compatible with table");
                }
            }
        }
        #endregion

        #region IndexDefinition Members

        /// <summary>
        /// Reads an Int16 level count, which is skipped because Write always stores 1, then a type
        /// byte, an Int16 buffer size and the expression text via GetWPUTF16String. Only String,
        /// WideString, LargeInt and Float are accepted. For strings the character length is (size -
        /// 3) / 2, so a stored size of 43 gives 20 characters. The text is only stored here; Parse
        /// turns it into an expression.
        /// </summary>
        public override void Read(PageSite storage, ref int pos)
        {
            storage.GetInt16(ref pos);
            TurboDBType resultType = Index.DecodeColumnType(storage.GetByte(ref pos));
            Int16 size = storage.GetInt16(ref pos);
            switch (resultType)
            {
                case TurboDBType.String:
                case TurboDBType.WideString:
                    this.columnDefinition = new StringColumnDefinition("", resultType, ColumnOptions.Nullable, (size - sizeof(byte) - sizeof(Int16)) / 2);
                    break;
                case TurboDBType.LargeInt:
                    this.columnDefinition = new SimpleColumnDefinition("", resultType, ColumnOptions.Nullable);
                    break;
                case TurboDBType.Float:
                    this.columnDefinition = new FloatColumnDefinition("", sizeof(float), ColumnOptions.Nullable);
                    break;
                case TurboDBType.SmallInt:
                default:
                    throw new TurboDBException("Calculated index contains unexpected result type");
            }
            this.columnDefinition.SetBufferPos(sizeof(Int32));
            this.columnDefinition.SetExpressionText(storage.GetWPUTF16String(ref pos));
            this.field = new RecordField("", this.columnDefinition, null, null);
        }

        /// <summary>
        /// Writes the layout Read expects, taking the type byte from the result domain's base type,
        /// so it needs a column definition from Prepare or Read.
        /// </summary>
        public override void Write(PageSite storage, bool longVector, ref int pos)
        {
            storage.SetInt16(ref pos, 1);
            storage.SetByte(ref pos, Index.EncodeColumnType(this.columnDefinition.Domain.BaseType));
            storage.SetInt16(ref pos, (Int16)this.columnDefinition.BufferSize);
            storage.SetWPUTF16String(ref pos, this.ExpressionText);
        }

        #endregion

        /// <summary>
        /// Only another expression index with identical SQL text matches, compared as an exact
        /// string.
        /// </summary>
        public override bool Covers(IndexDefinition definition)
        {
            bool result = false;
            if (definition is IndexExpression)
            {
                result = (this.expression.SqlText == ((IndexExpression)definition).Expression.SqlText);
            }
            return result;
        }
    }
}
