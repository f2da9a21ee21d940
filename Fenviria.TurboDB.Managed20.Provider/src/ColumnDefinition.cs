/*
 * Describes each column of a table record: its type, nullability flags, fixed byte size inside the
 * record buffer, and an optional default or calculated expression. ColumnDefinition holds the
 * shared state, and each subclass computes its own buffer size from its type and domain through
 * CalcBufferSize, which the base constructors call. ColumnDefinitionList assigns each column its
 * index and byte offset, so that the columns lie one after another in the record; it redoes this
 * whenever columns are removed or replaced. CheckConstraint pairs a constraint name with its
 * condition text and a SearchCondition that is attached later.
 */
using System;
using System.Diagnostics;

namespace Fenviria.TurboDBManaged {

   internal abstract class ColumnDefinition  {

      internal const int MaxIdentifierLength = 128;

      internal ColumnDefinition(string name, TurboDBType columnType, ColumnOptions options) {
         this.name = name;
         this.columnType = columnType;
         // A nullable column gets an extra 'undef' byte only when its type cannot mark NULL by
         // itself; CalcBufferSize then reserves that byte, so the flag must be set before the size
         // is computed.
         if ((options & ColumnOptions.Nullable) == ColumnOptions.Nullable && NullNeedsExtraByte(columnType))
            options |= ColumnOptions.HasUndefFlag;
         this.options = options;
         bufferSize = CalcBufferSize();
      }
      
      /// <summary>
      /// Subclasses build through this overload; domain is stored before CalcBufferSize runs
      /// because String, Float and Time sizes read MaxLength or Precision from it.
      /// </summary>
      internal ColumnDefinition(string name, ColumnOptions options, Domain domain) {
         this.name = name;
         columnType = domain.BaseType;
         if ((options & ColumnOptions.Nullable) == ColumnOptions.Nullable && NullNeedsExtraByte(columnType))
            options |= ColumnOptions.HasUndefFlag;
         this.options = options;
         this.domain = domain;
         bufferSize = CalcBufferSize();
      }

      /// <summary>
      /// Copies the computed size and offset and shares the same domain object;
      /// ColumnDefinitionList.Clone later reassigns index and offset through Add.
      /// </summary>
      internal ColumnDefinition(ColumnDefinition source) {
         name = source.name;
         columnType = source.columnType;
         options = source.options;
         domain = source.domain;
         bufferSize = source.bufferSize;
         bufferPos = source.bufferPos;
      }

      /// <summary>
      /// Maps a domain's base type to the matching subclass; nullability comes from domain.Nullable
      /// and becomes the Nullable option.
      /// </summary>
      static internal ColumnDefinition CreateColumnDefinition(string name, Domain domain) {
         ColumnOptions options = ColumnOptions.None;
         if (domain.Nullable)
            options |= ColumnOptions.Nullable;

         switch (domain.BaseType) {
            // AutoInc gets no options and a fresh IntegerDomain instead of the given domain, so it
            // is never nullable here.
            case TurboDBType.AutoInc:    return new AutoIncColumnDefinition(name, ColumnOptions.None, (string)null);
            case TurboDBType.SmallInt:   // FALLTHROUGH
            case TurboDBType.Byte:       // FALLTHROUGH
            case TurboDBType.Boolean:    // FALLTHROUGH
            case TurboDBType.Date:       // FALLTHROUGH
            case TurboDBType.Memo:       // FALLTHROUGH
            case TurboDBType.WideMemo:   // FALLTHROUGH
            case TurboDBType.Blob:       // FALLTHROUGH
            case TurboDBType.Integer:    // FALLTHROUGH
            case TurboDBType.LargeInt:   // FALLTHROUGH
            case TurboDBType.DateTime:   // FALLTHROUGH
            case TurboDBType.Relation:   // FALLTHROUGH
            case TurboDBType.Guid:       return new SimpleColumnDefinition(name, domain.BaseType, options);
            case TurboDBType.String:     // FALLTHROUGH
            // String and WideString require the domain to be a StringDomain, otherwise the cast
            // throws InvalidCastException.
            case TurboDBType.WideString: return new StringColumnDefinition(name, domain.BaseType, options, ((StringDomain)domain).MaxLength);
            case TurboDBType.Float:      return new FloatColumnDefinition(name, options, domain);
            case TurboDBType.Time:       return new TimeColumnDefinition(name, options, domain);
            case TurboDBType.Enum:       return new EnumColumnDefinition(name, options, (EnumDomain)domain);
            case TurboDBType.Link:       return new LinkColumnDefinition(name, options, null, domain);
            // Callers receive null for any base type not listed above.
            default:                     return null; //Undefined Or Unknown ColumnType
         }
      }

      /// <summary>
      /// Returns false for types that need no separate undef byte: Date, DateTime, Memo, WideMemo,
      /// Blob, Enum, Link and Relation.
      /// </summary>
      internal static bool NullNeedsExtraByte(TurboDBType columnType) {
         return columnType != TurboDBType.Date && columnType != TurboDBType.Memo && columnType != TurboDBType.Blob
           && columnType != TurboDBType.WideMemo && columnType != TurboDBType.Enum && columnType != TurboDBType.Link
           && columnType != TurboDBType.Relation && columnType != TurboDBType.DateTime;
      }

      internal static bool CanHaveExtraFlag(TurboDBType columnType) {
         return columnType == TurboDBType.AutoInc || columnType == TurboDBType.Link;
      }

      internal abstract ColumnDefinition Clone();

      public     int    ColumnIndex { get { return columnIndex; } }
      public     string Name        { get { return name; } set { name = value; } }
      internal   Domain Domain      { get { return domain; } }
      public     TurboDBType ColumnType  { get { return columnType; } }
      public     bool   IsLong      { get { return columnType == TurboDBType.Memo || columnType == TurboDBType.WideMemo ||columnType == TurboDBType.Blob; } }
      internal   int    BufferSize  { get { return bufferSize; } }
      public     int    BufferPos   { get { return bufferPos; } }
      /// <summary>
      /// The Enhanced bit is always added on read, although it is never stored in the options
      /// field.
      /// </summary>
      public     ColumnOptions Options { get { return options | ColumnOptions.Enhanced; } }
      public     bool           Nullable      { get { return (options & ColumnOptions.Nullable) == ColumnOptions.Nullable; } }
      public     bool           HasUndefFlag  { get { return (options & ColumnOptions.HasUndefFlag) == ColumnOptions.HasUndefFlag; } }
      /// <summary>
      /// Text set by SetExpressionText wins; otherwise the SQL text of a parsed expression is
      /// returned, or null if neither exists.
      /// </summary>
      internal   string         ExpressionText{ get { return expressionText != null ? expressionText : (expression != null ? expression.SqlText : null); } }
      internal   Expression     Expression    { get { return expression; } }
      internal   bool           IsExpressionValid { get { return expression != null && expression.IsPrepared; } }
      /// <summary>
      /// True only when an expression exists and the Calculated bit is clear, i.e. the expression
      /// was set as a default value.
      /// </summary>
      internal   bool           HasDefaultExpression { get { return (expressionText != null || expression != null) && (options & ColumnOptions.Calculated) != ColumnOptions.Calculated; } }
      internal   bool           IsCalculated  { get { return (options & ColumnOptions.Calculated) == ColumnOptions.Calculated; } }
      internal   bool           IsReadOnly    { get { return domain.BaseType == TurboDBType.AutoInc || IsCalculated; } }


      internal   void SetColumnIndex(int columnIndex) { this.columnIndex = columnIndex; }
      internal   void SetBufferPos(int pos) { bufferPos = pos; }

      /// <summary>
      /// Clears any parsed expression, so IsExpressionValid stays false until SetExpression
      /// supplies a new one.
      /// </summary>
      internal   void SetExpressionText(string expressionText) {
                       expression = null;
                       this.expressionText = expressionText;
      }
      
      /// <summary>
      /// The same expression slot serves both roles; isDefaultValue only toggles the Calculated
      /// bit, which in turn drives HasDefaultExpression, IsCalculated and IsReadOnly.
      /// </summary>
      internal   void SetExpression(Expression expression, bool isDefaultValue) {
                        expressionText = null;
                        this.expression = expression;
                        if (isDefaultValue) {
                           options &= ~ColumnOptions.Calculated; // Expression is a default value
                        }
                        else {
                           options |= ColumnOptions.Calculated;  // Expression is a calculation
                        }
      } // SetExpression()

      /// <summary>
      /// Runs from the base constructor before the derived constructor body, so overrides may read
      /// only base fields such as columnType, options and domain.
      /// </summary>
      protected abstract int CalcBufferSize();

      protected     int                columnIndex;
      protected     string             name;
      protected     TurboDBType        columnType;
      protected     ColumnOptions      options;
      protected     int                bufferSize;
      protected     int                bufferPos;
      protected     string             expressionText;
      protected     Expression         expression;
      protected     internal Domain    domain;

   } // class ColumnDefinition



   internal class SimpleColumnDefinition : ColumnDefinition {

      /// <summary>
      /// The domain is taken from the shared domain registry by type and nullability rather than
      /// built here.
      /// </summary>
      internal SimpleColumnDefinition(string name, TurboDBType columnType, ColumnOptions options)
               : base(name, options, (Domain)Domain.Domains.GetDomain(columnType, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable)) {
      }

      // Copy constructor
      internal SimpleColumnDefinition(SimpleColumnDefinition source)
               : base(source) {
      }

      internal override ColumnDefinition Clone() {
         return new SimpleColumnDefinition(this);
      }

      /// <summary>
      /// Fixed sizes by type; memo, blob and link columns store a 4-byte reference. For example, a
      /// nullable Integer takes 4 + 1 = 5 bytes.
      /// </summary>
      protected override int CalcBufferSize() {
         int bufferSize;
         switch (columnType) {
            case TurboDBType.Byte:       bufferSize = sizeof(byte);   break;
            case TurboDBType.SmallInt:   bufferSize = sizeof(short);  break;
            case TurboDBType.Integer:    bufferSize = sizeof(int);    break;
            case TurboDBType.LargeInt:   bufferSize = sizeof(long);   break;
            case TurboDBType.Date:       bufferSize = sizeof(uint);   break;
            case TurboDBType.DateTime:   bufferSize = sizeof(double); break;
            case TurboDBType.Boolean:    bufferSize = sizeof(byte);   break;
            case TurboDBType.Guid:       bufferSize = 16;             break;

            case TurboDBType.Blob:       bufferSize = sizeof(uint); break;
            case TurboDBType.Memo:       bufferSize = sizeof(uint); break;
            case TurboDBType.WideMemo:   bufferSize = sizeof(uint); break;

            case TurboDBType.Link:       bufferSize = sizeof(uint); break;
            // Relation columns occupy no space in the record.
            case TurboDBType.Relation:   bufferSize = 0;            break;

            // Unlisted types trip the assertion in debug builds and otherwise get size 0.
            default:
               Debug.Assert(false);
               bufferSize = 0;
               break;
         }
         if (HasUndefFlag) ++bufferSize;
         return bufferSize;
      }

   } // class SimpleColumnDefinition



   internal class StringColumnDefinition : ColumnDefinition {

      internal StringColumnDefinition(String name, TurboDBType columnType, ColumnOptions options, int maxLength)
          : base(name, options, new StringDomain(columnType, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable, maxLength)) {
      }

      // Copy constructor
      internal StringColumnDefinition(StringColumnDefinition source)
          : base(source) {
      }

      internal override ColumnDefinition Clone() {
         return new StringColumnDefinition(this);
      }

      internal int MaxLength {
         get {
            return ((StringDomain)domain).MaxLength;
         }
      }

      protected override int CalcBufferSize() {
         int bufferSize;
         switch (columnType) {
            // Lengths below 256 use a 1-byte length prefix, longer ones use 2 bytes: MaxLength 20
            // gives 21 bytes and MaxLength 300 gives 302.
            case TurboDBType.String:     bufferSize = MaxLength < 256 ? MaxLength + sizeof(byte) : MaxLength + sizeof(ushort); break;
            // Two bytes per character plus a 2-byte length, so MaxLength 10 gives 22 bytes, plus
            // one if HasUndefFlag is set.
            case TurboDBType.WideString: bufferSize = 2 * MaxLength + sizeof(ushort); break;
            default: bufferSize = 0; break;
         }
         if (HasUndefFlag) ++bufferSize; // Add space for 'undef' flag
         return bufferSize;
      }

   } // class StringColumnDefinition


   internal class FloatColumnDefinition : ColumnDefinition {
      
      internal FloatColumnDefinition(String name, byte precision, ColumnOptions options)
           : base(name, options, (Domain)new DecimalDomain(precision, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable)) {
      }

      internal FloatColumnDefinition(String name, ColumnOptions options, Domain domain)
           :base(name, options, domain) {
      }

      // Copy constructor
      internal FloatColumnDefinition(FloatColumnDefinition source)
          : base(source) {
      }

      internal override ColumnDefinition Clone() {
         return new FloatColumnDefinition(this);
      }

      /// <summary>
      /// Throws InvalidCastException unless the domain is a DecimalDomain.
      /// </summary>
      internal byte Precision {
         get { return ((DecimalDomain)domain).Precision; }
      }

      protected override int CalcBufferSize() {
         int bufferSize = sizeof(double);
         if (HasUndefFlag) ++bufferSize; // Add space for 'undef' flag
         return bufferSize;
      }

   } // class FloatColumnDefinition


   internal class TimeColumnDefinition : ColumnDefinition {

      internal TimeColumnDefinition(String name, byte precision, ColumnOptions options)
         : base(name, options, (Domain)new TimeDomain(TurboDBType.Time, precision, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable)) {
      }

      internal TimeColumnDefinition(String name, ColumnOptions options, Domain domain)
           : base(name, options, domain) {
      }

      // Copy constructor
      internal TimeColumnDefinition(TimeColumnDefinition source)
          : base(source) {
      }

      internal override ColumnDefinition Clone() {
         return new TimeColumnDefinition(this);
      }

      internal byte Precision {
         get { return ((TimeDomain)domain).Precision; }
      }

      protected override int CalcBufferSize() {
         int bufferSize;
         // Precision 2 takes 2 bytes and precision 3 or 4 takes 4; any other precision throws,
         // which aborts construction of the column.
         switch (Precision) {
            case 2: bufferSize = sizeof(short); break;
            case 3:
            case 4: bufferSize = sizeof(int); break;
            default: throw new TurboDBException("Invalid time precision");
         }
         if (HasUndefFlag) ++bufferSize; // Add space for 'undef' flag
         return bufferSize;
      }

   } // class TimeColumnDefinition


   internal class EnumColumnDefinition : ColumnDefinition {

      internal EnumColumnDefinition(String name, String[] enumStrings, ColumnOptions options)
         : base(name, options, new EnumDomain(enumStrings, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable)) {
      }

      internal EnumColumnDefinition(String name, ColumnOptions options, EnumDomain domain)
         : base(name, options, domain) {
      }

      // Copy constructor
      internal EnumColumnDefinition(EnumColumnDefinition enumColumnDefinition)
         : base(enumColumnDefinition) {
      }

      internal override ColumnDefinition Clone() {
         return new EnumColumnDefinition(this);
      }

      /// <summary>
      /// Index is zero-based into the domain's value array; an out-of-range index throws.
      /// </summary>
      internal String GetEnumValue(int index) {
         return ((EnumDomain)domain).EnumValues[index];
      }

      public short EnumValueCount {
         get { return (short)((EnumDomain)domain).EnumValues.Length; }
      }

      /// <summary>
      /// Values {"a","b","c"} joined with ',' give "a,b,c".
      /// </summary>
      public String GetEnumStrings(char separator) {
        String sep = new String(separator, 1);
        return String.Join(sep, ((EnumDomain)domain).EnumValues);
      }

      protected override int CalcBufferSize() {
         // One byte holds the value index; Enum is excluded from NullNeedsExtraByte, so the undef
         // byte is added only when the caller passed HasUndefFlag directly.
         int bufferSize = sizeof(byte);
         if (HasUndefFlag) ++bufferSize; // Add space for 'undef' flag
         return bufferSize;
      }

   } // class EnumColumnDefinition



   internal class LinkColumnDefinition : ColumnDefinition {

      internal LinkColumnDefinition(String name, TurboDBType columnType, ColumnOptions options, String linkedTableName)
         : base(name, options, (Domain)Domain.Domains.GetLinkDomain(columnType, linkedTableName, true)) {
         linkedTable = null;
      }

      internal LinkColumnDefinition(String name, ColumnOptions options, String linkedTableName, Domain domain)
         : base(name, options, domain) {
         linkedTable = null;
      }

      internal LinkColumnDefinition(LinkColumnDefinition source)
          : base(source) {
          linkedTable = source.linkedTable;
      }

      internal override ColumnDefinition Clone() {
         return new LinkColumnDefinition(this);
      }

      internal Table LinkedTable { get { return linkedTable;} }

      internal string LinkedTableName { get { return ((LinkDomain)domain).LinkedTableName; } }

      /// <summary>
      /// A non-null table installs its encryption and record-id lookup on the LinkDomain; passing
      /// null clears the reference but leaves those domain settings as they were.
      /// </summary>
      internal void SetLinkedTable(Table linkedTable) {
         this.linkedTable = linkedTable;
         if (this.linkedTable != null) {
            ((LinkDomain)domain).LinkedTableCrypter = linkedTable.CreateEncryption();
            ((LinkDomain)domain).FindRecordIdHandler = linkedTable.FindRecordId;
         }
      }
      /// <summary>
      /// Link takes 4 bytes and Relation 0; every other type yields -1. No undef byte is added
      /// here.
      /// </summary>
      protected override int CalcBufferSize() {
         int bufferSize;
         switch (columnType) {
            case TurboDBType.Relation:   bufferSize = 0; break;
            case TurboDBType.Link:       bufferSize = sizeof(uint); break;
            case TurboDBType.Blob:       // FALLTHROUGH
            default: bufferSize = -1; break;
         }
         return bufferSize;
      }

      private Table linkedTable;

   } // class LinkColumnDefinition



   internal class AutoIncColumnDefinition : ColumnDefinition {
      
      internal AutoIncColumnDefinition(String name, ColumnOptions options, String indication)
               : base(name, options, new IntegerDomain(TurboDBType.AutoInc, (options & ColumnOptions.Nullable) == ColumnOptions.Nullable)) {
         this.indication = indication;
      }

      internal AutoIncColumnDefinition(String name, ColumnOptions options, String indication, Domain domain) : base(name, options, domain) {
         this.indication = indication;
      }


      // Copy constructor
      internal AutoIncColumnDefinition(AutoIncColumnDefinition source)
          : base(source) {
         indication = source.indication;
      }


      internal override ColumnDefinition Clone() {
         return new AutoIncColumnDefinition(this);
      }

      internal string Indication { get { return indication; } }

      protected override int CalcBufferSize() {
         // The size is always 4 bytes, whatever the options.
         return sizeof(uint); // AutoInc columns cannot be NULL, a 'undef' flag is unnecessary.
      }

   #region Private members
      private string indication;
   #endregion
   } // class AutoIncColumnDefinition



   /// <summary>
   /// Keeps the columns in record order; each column's BufferPos is the sum of the BufferSize of
   /// all columns before it.
   /// </summary>
   internal class ColumnDefinitionList : System.Collections.IEnumerable {

      #region System.Collections.IEnumerable Members

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
         return innerList.GetEnumerator();
      }
      #endregion


      internal ColumnDefinitionList() {
         innerList = new System.Collections.Generic.List<ColumnDefinition>();
      }


      /// <summary>
      /// Clones each column and re-adds it, so indexes and offsets come out the same as in the
      /// source list.
      /// </summary>
      internal ColumnDefinitionList Clone() {
         var clone = new ColumnDefinitionList();
         foreach (ColumnDefinition column in this)
            clone.Add(column.Clone());
         return clone;
      }


      internal int Count { get { return innerList.Count; } }

      internal void Clear() { innerList.Clear(); }

      /// <summary>
      /// Cuts the name to 128 characters, then appends "_1", "_2" and so on until no column matches
      /// case-insensitively: with "Name" and "Name_1" present the result is "Name_2".
      /// </summary>
      internal string AdjustColumnName(string columnName) {
         // Make sure <columnName> is not longer than the maximum identifier length
         if (columnName.Length > ColumnDefinition.MaxIdentifierLength) columnName = columnName.Substring(0, ColumnDefinition.MaxIdentifierLength);
         // Make sure <columnName> is unambiguous
         int suffix = 0;
         string sSuffix = "";
         while (FindColumn(columnName + sSuffix) != null) {
            ++suffix;
            sSuffix = "_" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The base is shortened so that base plus suffix still fits in 128; a 128-character
            // name becomes 126 characters plus "_1". The shortened base is kept for later
            // suffixes.
            if (columnName.Length + sSuffix.Length > ColumnDefinition.MaxIdentifierLength) columnName = columnName.Substring(0, ColumnDefinition.MaxIdentifierLength - sSuffix.Length);
         }
         return columnName + sSuffix;
      } // AdjustColumnName()


      /// <summary>
      /// Appends at the end, so the new offset is the current RecordSize and no other column moves.
      /// </summary>
      internal int Add(ColumnDefinition columnDefinition) {
         columnDefinition.SetColumnIndex((short)Count);
         columnDefinition.SetBufferPos(RecordSize);
         innerList.Add(columnDefinition);
         return (innerList.Count-1);
      }

      /// <summary>
      /// Removing shifts later columns, so all indexes and offsets are rebuilt.
      /// </summary>
      internal void RemoveAt(int index) {
         innerList.RemoveAt(index);
         RecalcBufferPositions();
      }
      
      internal int IndexOf(ColumnDefinition columnDefinition) {
         return innerList.IndexOf(columnDefinition);
      }

      internal ColumnDefinition this[int index] {
         get { return innerList[index]; }
         // A replacement may differ in size, so offsets of every column are recomputed.
         set { innerList[index] = value; RecalcBufferPositions(); }
      }

      internal ColumnDefinition FindColumn(string columnName) {
         int index = FindColumnIndex(columnName);
         if (index >= 0) return this[index];
         return null;
      }

      /// <summary>
      /// Ordinal, case-insensitive comparison; returns the first match or -1.
      /// </summary>
      internal short FindColumnIndex(string columnName) {
      short index = -1;
      for (short i = 0; i < Count; ++i) {
         if (String.Compare(this[i].Name, columnName, StringComparison.OrdinalIgnoreCase) == 0) {
            index = i;
            break;
         }
      }
      return index;
      } // FindColumnIndex()

      /// <summary>
      /// End offset of the last column. Example: a nullable Integer (5 bytes) at 0, then a nullable
      /// String of MaxLength 20 (22 bytes) at 5, gives 27.
      /// </summary>
      internal int RecordSize {
      get {
         if (Count > 0)
            return this[Count-1].BufferPos + this[Count-1].BufferSize;
          else
             return 0;
      }
      }

      /// <summary>
      /// Walks the columns in order and assigns each index i and a running offset starting at 0.
      /// </summary>
      private void RecalcBufferPositions() {
         int bufferPos = 0;
         for (int i = 0; i < Count; ++i) {
            this[i].SetColumnIndex(i);
            this[i].SetBufferPos(bufferPos);
            bufferPos += this[i].BufferSize;
         }
      }

      #region Private members

      private System.Collections.Generic.List<ColumnDefinition>  innerList;
      
      #endregion
   } // class ColumnDefinitionList


   /// <summary>
   /// The parsed SearchCondition is supplied later through SetSearchCondition; until then it is
   /// null.
   /// </summary>
   internal class CheckConstraint {
      #region Construction
      internal
      CheckConstraint(string name, string searchConditionText) {
         this.name = name;
         this.searchConditionText = searchConditionText;
      }


      internal
      CheckConstraint(CheckConstraint source, bool dummy) {
         name = source.name;
         searchConditionText = source.searchConditionText;
      }
      #endregion


      /// <summary>
      /// Copies the name and condition text only; the copy's SearchCondition is null.
      /// </summary>
      internal
      CheckConstraint Copy() {
         return new CheckConstraint(this, true);
      }


      internal
      string Name { get { return name; } set { name = value; } }

      internal
      SearchCondition SearchCondition { get { return searchCondition; } }

      internal
      string SearchConditionText { get { return searchConditionText; } }


      internal void SetSearchCondition(SearchCondition searchCondition) {
         this.searchCondition = searchCondition;
      }


      #region Private members
      private string name;
      private string searchConditionText;
      private SearchCondition searchCondition;
      #endregion
   } // class CheckConstraint
} // namespace Fenviria.TurboDBManaged
