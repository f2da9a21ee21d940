/*
 * Provides a cursor over one table. It keeps a current record number, reads that record into a
 * byte buffer only when needed, and loads memo and blob columns into long-value buffers in the
 * same way. It exposes the columns as fields bound to those buffers. Navigation either walks
 * record numbers directly or walks an index tree between a lower and an upper index value,
 * skipping rows that fail the row set or the filter. SetFilter scores the open indexes against the
 * search condition with IndexScoreVisitor, picks one, and turns its best comparisons into range
 * bounds through CalcRangeBound. Writing follows AddNew or Edit, then SetValue or field
 * assignment, then Post or a cancel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class Accessor : ICursor, ITable, IDisposable {

		internal Accessor(Table table, string alias, string name) {
			this.table = table;
			this.tableAlias = alias != null ? alias : table.Name;
			// Falls back to the alias argument rather than to tableAlias, so when both arguments
			// are null the name stays null and the Name property supplies the table name instead.
			this.name = name != null ? name : alias;

			this.encryption = table.CreateEncryption();
			// The fields created below keep references to currentRecord and currentLongValues, so
			// these arrays must not be replaced later; every read and write changes them in place.
			this.currentRecord = new byte[table.RecordSize];
			currentLongValues = new RecordBlob[table.ColumnCount];
			savedRecord = new byte[table.RecordSize];
			this.fields = new FieldList();
			RecordField field;
			foreach (ColumnDefinition columnDef in table.ColumnDefinitions) {
				field = new RecordField(tableAlias, columnDef, this.currentRecord, this.currentLongValues);
				// Each field calls back into this accessor to load the record, a memo or blob, or
				// a link indication on demand, so reading a field triggers the lazy loads further
				// down.
				field.RecordNeeded += new RecordNeededEvent(EnsureRecBufUpdated);
				field.BlobNeeded += new BlobNeededEvent(EnsureBlobLoaded);
				field.IndicationNeeded += new IndicationNeededEvent(FindIndication);
				fields.Add(field);
			}
		}


		/// <summary>
		/// The copy keeps the position and index choice but gets fresh, empty buffers for the
		/// record and copies of the index bounds, so it rereads the record on first access. The
		/// index accessor itself is shared with the source.
		/// </summary>
		internal Accessor(Accessor source) {
			this.table = source.table;
			this.tableAlias = source.tableAlias;
			this.name = source.name;
			this.encryption = table.CreateEncryption();
			this.currentRecord = new byte[Table.RecordSize];
			currentLongValues = new RecordBlob[Table.ColumnCount];
			savedRecord = new byte[Table.RecordSize];
			// private members
			currentRecordNo = source.currentRecordNo;
			// Direction flag copied from the source; when set, every public Move call walks the
			// records backwards.
			reverseIndex = source.reverseIndex;
			indexAccessor = source.indexAccessor;
			// Only the record number is copied, not the current index entry: indexValue gets a new
			// zeroed buffer of the index value size.
			if (source.indexAccessor != null)
				this.indexValue = new byte[indexAccessor.ValueSize];
			if (source.lowerIndexValue != null)
				this.lowerIndexValue = (byte[])source.lowerIndexValue.Clone();
			if (source.upperIndexValue != null)
				this.upperIndexValue = (byte[])source.upperIndexValue.Clone();
			if (source.filter != null)
				this.filter = source.filter.Clone();
			if (source.rowSet != null)
				this.rowSet = source.rowSet.Clone();
			fields = source.fields.Clone();
		}


		internal Accessor Clone() {
			return new Accessor(this);
		}


		#region Internal properties

		internal string Name { get { return (name != null) ? name : Table.Name; } }

		public FieldList Fields { get { return fields; } }

		/// <summary>
		/// Most members reach the table through this property, so they throw
		/// TurboDBObjectUnavailableException once the table is closed.
		/// </summary>
		internal Table Table {
			get {
				if (!table.IsOpen) throw new TurboDBObjectUnavailableException(table.Name);
				return table;
			}
		}

		internal int CurrentRecordNo { get { return this.currentRecordNo; } }

		#endregion


		#region ITable Members

		public int ColumnCount { get { return Table.ColumnCount; } }
		public int KeyCount { get { return Table.KeyCount; } }
		public Key GetKey(int index) { return Table.GetKey(index); }
		/// <summary>
		/// Key 0 is treated as the primary key.
		/// </summary>
		public Key PrimaryKey { get { return GetKey(0); } }
		public IEnumerable<Key> Keys { get { return table.Keys; } }

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Clears the fields and drops the table reference, so any later use of the Table property
		/// fails on the null reference.
		/// </summary>
		public void Dispose() {
			if (indexAccessor != null) {
				indexAccessor.Dispose();
				indexAccessor = null;
			}
			fields.Clear();
			fields = null;
			table = null;
		}

		#endregion


		internal ColumnDefinitionList ColumnDefinitions { get { return Table.ColumnDefinitions; } }

		internal int RecordSize { get { return Table.RecordSize; } }


		/// <summary>
		/// A non-null index gets a new index accessor, and indexValue is enlarged when it is too
		/// small but never shrunk. Null only clears the range bounds and leaves any current index
		/// accessor in place.
		/// </summary>
		internal void SetAccessIndex(Index index) {
			if (index != null) {
				indexAccessor = Table.CreateIndexAccessor(index);
				if (indexValue == null || indexValue.Length < indexAccessor.ValueSize)
					indexValue = new byte[indexAccessor.ValueSize];
			} else {
				lowerIndexValue = null;
				upperIndexValue = null;
			}
		}


		internal IndexAccessor IndexAccessor { get { return indexAccessor; } }

		internal SearchCondition Filter { get { return filter; } }


		/// <summary>
		/// Null removes the filter and both bounds. Otherwise, if no index is chosen yet, every
		/// open index is scored and the best one becomes the access index; if an index is already
		/// set, only that index is scored. A positive score turns the chosen comparisons into lower
		/// and upper index values.
		/// </summary>
		internal void SetFilter(SearchCondition searchCondition) {
			if (searchCondition == null) {
				this.filter = null;
				lowerIndexValue = null;
				upperIndexValue = null;
			} else {
				IndexScoreVisitor mainScoreVisitor = null;
				if (indexAccessor == null) {
					// find best index
					Index selectedIndex = null;
					IndexScoreVisitor scoreVisitor;
					foreach (Index index in Table.Indexes) {
						if (index.State == IndexState.Open) {
							scoreVisitor = new IndexScoreVisitor(this, index);
							searchCondition.Traverse(scoreVisitor);
							// The first index with a positive score wins until another scores
							// strictly higher, so ties keep the earlier index in Table.Indexes
							// order. If none scores above zero, SetAccessIndex(null) clears the
							// bounds and navigation stays sequential by record number.
							if ((mainScoreVisitor == null && scoreVisitor.Score > 0) || (mainScoreVisitor != null && scoreVisitor.Score > mainScoreVisitor.Score)) {
								selectedIndex = index;
								mainScoreVisitor = scoreVisitor;
							}
						}
					}
					SetAccessIndex(selectedIndex);
				} else {
					// calc score
					mainScoreVisitor = new IndexScoreVisitor(this, indexAccessor.Index);
					searchCondition.Traverse(mainScoreVisitor);
				}
				if (mainScoreVisitor != null && mainScoreVisitor.Score > 0) {
					// Scratch record buffer shared by both bound calculations; each call rewrites
					// every index column in it before computing its bound.
					byte[] indexValue = new byte[this.Table.RecordSize];
					CalcRangeBound(mainScoreVisitor.LowerBooleanFactors, ref lowerIndexValue, false, indexValue);
					CalcRangeBound(mainScoreVisitor.UpperBooleanFactors, ref upperIndexValue, true, indexValue);
				}
				// The filter is kept even when an index range is used, because IsValidRecord
				// evaluates it again for every row the range yields.
				this.filter = searchCondition;
			}
		}


		/// <summary>
		/// Specifies a row set that stores a bit mask of all record numbers that this accessor will access.
		/// Only records who's bit is set to '1' will be accessed. 
		/// </summary>
		public void SetRowSet(RowSet rowSet) {
			this.rowSet = rowSet;
		}


		#region Move* functions

		/// <summary>
		/// With reverseIndex set, first and last swap, and so do next and prior, in all four Move
		/// methods. Rows rejected by IsValidRecord are skipped until one passes or the underlying
		/// move fails.
		/// </summary>
		public bool MoveFirst() {
			bool found;
			if (!reverseIndex) {
				found = InternalMoveFirst();
				while (found && !IsValidRecord()) {
					found = InternalMoveNext();
				}
			} else {
				found = InternalMoveLast();
				while (found && !IsValidRecord()) {
					found = InternalMovePrior();
				}
			}
			return found;
		}


		public bool MoveLast() {
			bool found;
			if (!reverseIndex) {
				found = InternalMoveLast();
				while (found && !IsValidRecord()) {
					found = InternalMovePrior();
				}
			} else {
				found = InternalMoveFirst();
				while (found && !IsValidRecord()) {
					found = InternalMoveNext();
				}
			}
			return found;
		}




		public bool MoveNext() {
			bool found;
			if (!reverseIndex) {
				found = InternalMoveNext();
				while (found && !IsValidRecord()) {
					found = InternalMoveNext();
				}
			} else {
				found = InternalMovePrior();
				while (found && !IsValidRecord()) {
					found = InternalMovePrior();
				}
			}
			return found;
		}
		
		
		internal bool MovePrior() {
			bool found;
			if (!reverseIndex) {
				found = InternalMovePrior();
				while (found && !IsValidRecord()) {
					found = InternalMovePrior();
				}
			} else {
				found = InternalMoveNext();
				while (found && !IsValidRecord()) {
					found = InternalMoveNext();
				}
			}
			return found;
		}


		/// <summary>
		/// Gets the record number from the table's primary key lookup; zero or less means not found
		/// and leaves the position unchanged. The filter and row set are not checked here.
		/// </summary>
		internal bool MoveTo(byte[] primaryKey) {
			bool found;
			int recNo = Table.FindPrimaryKey(primaryKey);
			if (recNo > 0) {
				currentRecordNo = recNo;
				InvalidateRecBuf();
				found = true;
			} else
				found = false;
			return found;
		}

		#endregion


		internal void AddNew() {
			AddNew(true);
		}


		/// <summary>
		/// newAuto goes to Table.NewRecord, and CopyRowsFrom passes false when the source supplies
		/// the record id column. Setting currentRecordNo to 0 marks a new, unsaved record, which
		/// Post appends and EnsureRecBufUpdated never reads from disk.
		/// </summary>
		internal void AddNew(bool newAuto) {
			try {
				Table.NewRecord(currentRecord, currentLongValues, newAuto);
				currentRecordNo = 0;
			}
			catch (Exception) {
				throw;
			}
		}


		/// <summary>
		/// Must come before changing an existing record. It saves the current image into
		/// savedRecord, which Post hands to ReplaceRecord as the old values; without it,
		/// savedRecord holds whatever was saved last.
		/// </summary>
		internal void Edit() {
			EnsureRecBufUpdated();
			this.currentRecord.CopyTo(this.savedRecord, 0);
		}


		internal void Post() {
			// Calculated fields are computed before the checks and before the record is written.
			Table.CalcCalculatedFields(currentRecord, currentLongValues, false);
			Table.AssertChecksValid(currentRecord, currentLongValues);
			// A positive record number means an edited existing record; 0, set by AddNew, means a
			// new record to append.
			if (currentRecordNo > 0)
				Table.ReplaceRecord(currentRecordNo, this.savedRecord, currentRecord, currentLongValues);
			else
				Table.AppendRecord(currentRecord, currentLongValues);
		}


		/// <summary>
		/// Only reverts the auto-increment counter and clears the flag. Because currentRecordNo is
		/// still 0, EnsureRecBufUpdated will not reread, so the buffer keeps the abandoned values.
		/// </summary>
		internal void CancelNew() {
			Table.RevertAutoInc();
			recBufUpdated = false;
		}


		internal void CancelEdit() {
			// Marks the record and all long values stale, so the next access rereads the stored
			// record and the edits are lost.
			InvalidateRecBuf();
		}

		/// <summary>
		/// Deletes the record at the current position.
		/// </summary>
		/// <returns>True if position is set to a valid record.</returns>
		internal bool Delete() {
			// Make sure that the record buffer contains the most recent record data
			EnsureRecBufUpdated();
			// Delete the record
			Table.DeleteRecord(currentRecordNo, currentRecord);
			// Determine new position
			bool res;
			// If the deleted number is now past the end, the cursor moves to the last valid
			// record. Otherwise it keeps the same number, clears the flag so the record now at
			// that number is reread, and moves on if that record fails the row set or filter.
			if (currentRecordNo > table.RecordCount) {
				res = MoveLast();
			} else {
				recBufUpdated = false;
				if (IsValidRecord())
					res = true;
				else
					res = MoveNext();
			}
			return res;
		}


		#region "Get*" functions

		internal bool GetBoolean(int columnNo) {
			EnsureRecBufUpdated();
			// Only a stored byte of exactly 0x01 reads as true.
			return Buffers.GetByte(currentRecord, ColumnDefinitions[columnNo].BufferPos) == 0x01;
		}

		internal byte GetByte(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetByte(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal char GetChar(int columnNo) {
			EnsureRecBufUpdated();
			// Reads one byte and widens it to a char.
			return (char)Buffers.GetByte(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal double GetDouble(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetDouble(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal Guid GetGuid(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetGuid(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal short GetInt16(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetInt16(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal int GetInt32(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetInt32(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal long GetInt64(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetInt64(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal string GetString(int columnNo) {
			EnsureRecBufUpdated();
			return Buffers.GetBPAnsiString(currentRecord, ColumnDefinitions[columnNo].BufferPos);
		}

		internal void GetRecord(byte[] record) {
			EnsureRecBufUpdated();
			// Copies the whole record buffer; the target must hold at least RecordSize bytes.
			Buffers.Copy(currentRecord, 0, record, 0, RecordSize);
		}

		#endregion


		/// <summary>
		/// Non-nullable columns never report null. Columns with an undefined flag keep it in their
		/// last buffer byte, where 0 means null. Otherwise null is a zero Int32 for date, memo,
		/// blob and date-time columns and a zero byte for enums; the remaining types are never
		/// null.
		/// </summary>
		internal bool IsDBNull(int columnNo) {
			EnsureRecBufUpdated();
			if (!ColumnDefinitions[columnNo].Nullable) return false;
			if (ColumnDefinitions[columnNo].HasUndefFlag)
				return (Buffers.GetByte(currentRecord, ColumnDefinitions[columnNo].BufferPos + ColumnDefinitions[columnNo].BufferSize - 1) == 0);
			switch (ColumnDefinitions[columnNo].ColumnType) {
				case TurboDBType.Date:
				case TurboDBType.Memo:
				case TurboDBType.Blob:
				case TurboDBType.DateTime:
				case TurboDBType.WideMemo:
					return (Buffers.GetInt32(currentRecord, ColumnDefinitions[columnNo].BufferPos) == 0);
				case TurboDBType.Enum:
					return (Buffers.GetByte(currentRecord, ColumnDefinitions[columnNo].BufferPos) == 0);
				case TurboDBType.AutoInc:
				case TurboDBType.Link:
				case TurboDBType.WideString:
				default:
					return false;
			}
		}


		#region "Set*" functions

		/// <summary>
		/// Memo and blob values go into the long-value buffer, which is emptied first, so DBNull
		/// leaves it empty; every other type is written into the record buffer. The record is not
		/// loaded first, so if the buffer is stale the next read reloads it and overwrites the
		/// value.
		/// </summary>
		internal void SetValue(int i, object value) {
			EnsureLongValueExists(i);
			switch (ColumnDefinitions[i].ColumnType) {
				case TurboDBType.Memo:
				case TurboDBType.WideMemo:
					((StringBuilder)currentLongValues[i].memo).Length = 0;
					if (!Convert.IsDBNull(value))
						currentLongValues[i].memo.Append((String)value);
					break;
				case TurboDBType.Blob:
					currentLongValues[i].blob.Clear();
					if (!Convert.IsDBNull(value))
						currentLongValues[i].blob.Append(((Blob)value).Data, 0, ((Blob)value).Length);
					break;
				default:
					// *always* sets the value in the buffer - even if the stored value is DBNull
					Table.SetRecordValue(currentRecord, ColumnDefinitions[i], value);
					break;
			}
		}


		#endregion

		/// <summary>
		/// Copies the values of all columns of the given source accessor to this accessor.
		/// </summary>
		/// <param name="sourceAccessor">The accessor to read from.</param>
		/// <param name="mapping">Maps the columns of 'this' to 'sourceAccessor' (at least one of each column of 'this' must be mapped).</param>
		/// <param name="ignoreCorruptRows">True, if exceptions should be intercepted (wrong date format, etc.)</param>
		internal void CopyRowsFrom(Accessor sourceAccessor, List<int> mapping, bool ignoreCorruptRows) {
			// True when the table has no record id column, or the mapping is too short for it or
			// maps it to a negative entry. In that case AddNew(true) is called; when the mapping
			// supplies the record id, AddNew(false) is called.
			bool keepRecordId = (
				(table.RecordIdColDef == null) ||
				(table.RecordIdColDef.ColumnIndex >= mapping.Count) ||
				(mapping[table.RecordIdColDef.ColumnIndex] < 0));
			bool error = !sourceAccessor.MoveFirst();
			while (!error) {
				AddNew(keepRecordId);
				try {
					// mapping needs an entry for every field, and a negative entry leaves that
					// column as AddNew set it. For example, mapping [2, -1, 0] fills column 0 from
					// source column 2 and column 2 from source column 0.
					for (int i = 0; i < fields.Count; i++) {
						if (mapping[i] >= 0)
							fields[i].Assign(sourceAccessor.Fields[mapping[i]], true);
					}
					this.Post();
				} catch (Exception) {
					// A failed row reverts the auto-increment. With ignoreCorruptRows, copying
					// continues with the next source row; otherwise the exception propagates and
					// rows posted earlier remain.
					this.CancelNew();
					if (!ignoreCorruptRows) {
						throw;
					}
				}
				error = !sourceAccessor.MoveNext();
			}
		}


		#region Protected methods

		/// <summary>
		/// Reads the record at most once per position; record number 0, a new record, is never
		/// read, and only the flag is set.
		/// </summary>
		protected void EnsureRecBufUpdated() {
			if (!recBufUpdated) {
				if (currentRecordNo > 0)
					table.ReadRecord(currentRecordNo, currentRecord, this.encryption);
				recBufUpdated = true;
			}
		}


		/// <summary>
		/// Creates the memo builder or blob on first use; other column types need nothing.
		/// </summary>
		protected void EnsureLongValueExists(int i) {
			switch (ColumnDefinitions[i].ColumnType) {
				case TurboDBType.Memo:
				case TurboDBType.WideMemo:
					if (currentLongValues[i].memo == null)
						currentLongValues[i].memo = new StringBuilder();
					break;
				case TurboDBType.Blob:
					if (currentLongValues[i].blob == null)
						currentLongValues[i].blob = new Blob();
					break;
			}
		}

		/// <summary>
		/// Reads the blob his refNo is stored in the given column and store the data in the long value buffer.
		/// </summary>
		protected void EnsureBlobLoaded(int columnIndex) {
			// Each long value is read at most once per position, because InvalidateRecBuf clears
			// the updated flags on every move. The column holds a reference number; zero or less
			// skips the read and leaves the buffer as it is.
			if (!currentLongValues[columnIndex].updated) {
				EnsureRecBufUpdated();
				int refNo = (int)Table.GetRecordValue(currentRecord, ColumnDefinitions[columnIndex]);
				switch (ColumnDefinitions[columnIndex].ColumnType) {
					case TurboDBType.Memo:
						if (currentLongValues[columnIndex].memo == null)
							currentLongValues[columnIndex].memo = new StringBuilder();
						if (refNo > 0)
							Table.ReadMemo(refNo, currentLongValues[columnIndex].memo, -1);
						break;
					case TurboDBType.WideMemo:
						if (currentLongValues[columnIndex].memo == null)
							currentLongValues[columnIndex].memo = new StringBuilder();
						if (refNo > 0)
							Table.ReadWideMemo(refNo, currentLongValues[columnIndex].memo, -1);
						break;
					case TurboDBType.Blob:
						if (currentLongValues[columnIndex].blob == null)
							currentLongValues[columnIndex].blob = new Blob();
						if (refNo > 0)
							Table.ReadBlob(refNo, currentLongValues[columnIndex].blob);
						break;
					default:
						throw new TurboDBException(string.Format("Column {0} is neither memo nor blob", ColumnDefinitions[columnIndex].Name));
				}
				currentLongValues[columnIndex].updated = true;
			}
		}


		protected void FindIndication(int columnIndex, out string indication) {
			// The Int32 stored in the link column is passed to the linked table's FindIndication;
			// with no linked table the indication is null.
			table.EnsureLinkOpen((LinkColumnDefinition)ColumnDefinitions[columnIndex]);
			Table linkedTable = ((LinkColumnDefinition)ColumnDefinitions[columnIndex]).LinkedTable;
			if (linkedTable == null)
				indication = null;
			else
				indication = linkedTable.FindIndication(GetInt32(columnIndex), encryption);
		}


		/// <summary>
		/// Rates how well one index can narrow a search condition. For each index column it keeps
		/// the best score and comparison for the lower side and for the upper side, filled by
		/// AddScore from each scalar comparison the traversal reaches.
		/// </summary>
		protected class IndexScoreVisitor : IExpressionVisitor {
			internal IndexScoreVisitor(Accessor accessor, Index index) {
				this.accessor = accessor;
				this.index = index;
				this.lowerScores = new int[index.Definition.Length];
				this.lowerBooleanFactors = new ScalarComparison[index.Definition.Length];
				this.upperScores = new int[index.Definition.Length];
				this.upperBooleanFactors = new ScalarComparison[index.Definition.Length];
			}

			/// <summary>
			/// Example for a two-column ascending index: col0 = 5 gives 90 on both sides of column
			/// 0, and col1 &gt;= 3 gives a lower 35 on column 1. The score is 180/1 + 35/2 = 180 +
			/// 17 = 197 with integer division. Without a restriction on column 0, the loop stops at
			/// once and the score is 0.
			/// </summary>
			internal int Score {
				get {
					int result = 0;
					for (int i = 0; i < index.Definition.Length; i++) {
						// if we already have a lower and an upper score we can divide it by the 
						// position of the index column in the index. This means that a score is 
						// not valid if there is no lower or no upper 'restriction' for the index column on the left side of the
						// index column in the index
						if (lowerScores[i] <= 0 && upperScores[i] <= 0)
							break;
						result += (lowerScores[i] + upperScores[i]) / (i + 1);
					}
					return result;
				}
			}


			internal ScalarComparison[] LowerBooleanFactors { get { return lowerBooleanFactors; } }

			internal ScalarComparison[] UpperBooleanFactors { get { return upperBooleanFactors; } }


			#region IExpressionVisitor Members

			/// <summary>
			/// Scalar comparisons are scored and boolean terms are accepted. A search condition is
			/// accepted only when it has no inner condition, and every other node returns false.
			/// </summary>
			public bool Perform(Object node) {
				bool result;
				if (node is ScalarComparison) {
					AddScore((ScalarComparison)node);
					result = true;
				} else if (node is BooleanTerm) {
					result = true;
				} else if (node is SearchCondition) {
					// No nested search conditions allowed - all restrictions have to be visibile on the root level
					result = (((SearchCondition)node).InnerSearchCondition == null);
				} else {
					result = false;
				}
				return result;
			}

			#endregion


			private void AddScore(BooleanFactor booleanFactor) {
				ColumnReference columnReference;
				int indexColumn;
				// only IndexVector can use booleanFactors
				if (index.Definition is IndexVector) {
					if (booleanFactor is SearchConditionFactor) {
						columnReference = null;
						indexColumn = -1;
					} else if (booleanFactor is ScalarComparison) {
						ScalarComparison scalarComparison = booleanFactor as ScalarComparison;
						// Three shapes are used. The first is this table's column on the left with
						// no right side. The second is the column on the left against an
						// expression that does not reference this table. The third is the mirror
						// image with the column on the right. FindColumn gives the column's
						// position in the index; a negative position means the comparison is not
						// scored.
						if ((scalarComparison.LeftExpression != null) &&
							(scalarComparison.LeftExpression.GetFactor() is ColumnReference) &&
							accessor.ReferencedIn(scalarComparison.LeftExpression) &&
							(scalarComparison.RightExpression == null)) {
							// Column on left side, distance to left and right is fine
							// (for example usefull for "StoreID IS NULL") cases
							columnReference = (ColumnReference)scalarComparison.LeftExpression.Term.Factor;
							indexColumn = ((IndexVector)index.Definition).FindColumn((short)accessor.Table.ColumnDefinitions.FindColumn(columnReference.ColumnName).ColumnIndex);
						} else if ((scalarComparison.LeftExpression != null) &&
							(scalarComparison.LeftExpression.GetFactor() is ColumnReference) &&
							accessor.ReferencedIn(scalarComparison.LeftExpression) &&
							!accessor.ReferencedIn(scalarComparison.RightExpression)) {
							// Column on left side, Other side does not reference that table
							columnReference = (ColumnReference)scalarComparison.LeftExpression.Term.Factor;
							indexColumn = ((IndexVector)index.Definition).FindColumn((short)accessor.Table.ColumnDefinitions.FindColumn(columnReference.ColumnName).ColumnIndex);
						} else if ((scalarComparison.RightExpression != null) &&
							(scalarComparison.RightExpression.GetFactor() is ColumnReference) &&
							accessor.ReferencedIn(scalarComparison.RightExpression) &&
							!accessor.ReferencedIn(scalarComparison.LeftExpression)) {
							// Column on right side, Other side does not reference that table
							columnReference = (ColumnReference)scalarComparison.RightExpression.Term.Factor;
							indexColumn = ((IndexVector)index.Definition).FindColumn((short)accessor.Table.ColumnDefinitions.FindColumn(columnReference.ColumnName).ColumnIndex);
						} else {
							columnReference = null;
							indexColumn = -1;
						}
					} else {
						columnReference = null;
						indexColumn = -1;
					}
				} else {
					columnReference = null;
					indexColumn = -1;
				}


				// Only update score if the column is used for a key
				if (indexColumn >= 0) {
					// Calculate score depending on operator, index direction and index column position
					int score, reverseScore;
					bool isEquation;
					// score feeds the lower side and reverseScore the upper side, and descending
					// columns swap which side a range operator fills. isEquation marks comparisons
					// that include their boundary value, and only those are kept as bound factors.
					// When a strict comparison wins a side, that side's factor is null, so
					// CalcRangeBound uses the domain extreme there.
					switch (((Comparison)booleanFactor).ComparisonOperator) {
						case ComparisonOperator.Equal:
							score = 90;
							reverseScore = 90;
							isEquation = true;
							break;
						case ComparisonOperator.Unequal:
							score = 0;
							reverseScore = 0;
							isEquation = false;
							break;
						case ComparisonOperator.Greater:
							if (index.Definition.IsDescending(indexColumn)) {
								reverseScore = 10;
								score = 0;
							} else {
								score = 10;
								reverseScore = 0;
							}
							isEquation = false;
							break;
						case ComparisonOperator.GreaterOrEqual:
							if (index.Definition.IsDescending(indexColumn)) {
								score = 0;
								reverseScore = 35;
							} else {
								reverseScore = 0;
								score = 35;
							}
							isEquation = true;
							break;
						case ComparisonOperator.Less:
							if (index.Definition.IsDescending(indexColumn)) {
								reverseScore = 0;
								score = 20;
							} else {
								score = 0;
								reverseScore = 10;
							}
							isEquation = false;
							break;
						case ComparisonOperator.LessOrEqual:
							if (index.Definition.IsDescending(indexColumn)) {
								reverseScore = 0;
								score = 35;
							} else {
								score = 0;
								reverseScore = 35;
							}
							isEquation = true;
							break;
						case ComparisonOperator.Between: // score unknown at this time since we dont know the results of the between-search-expression
							score = 35;
							reverseScore = 35;
							isEquation = true;
							break;
						case ComparisonOperator.Like:
							score = 35;
							reverseScore = 35;
							isEquation = false;
							break;
						case ComparisonOperator.IsNull:
							score = 0;
							reverseScore = 0;
							isEquation = false;
							break;
						default:
							score = 0;
							reverseScore = 0;
							isEquation = false;
							break;
					}
					// Only a strictly higher score replaces the earlier choice, so the first
					// comparison seen wins ties.
					if (score > lowerScores[indexColumn]) {
						lowerScores[indexColumn] = score;
						if (isEquation)
							lowerBooleanFactors[indexColumn] = booleanFactor as ScalarComparison;
						else lowerBooleanFactors[indexColumn] = null;
					}
					if (reverseScore > upperScores[indexColumn]) {
						upperScores[indexColumn] = reverseScore;
						if (isEquation)
							upperBooleanFactors[indexColumn] = booleanFactor as ScalarComparison;
						else upperBooleanFactors[indexColumn] = null;
					}
				}
			}


			private Accessor accessor;
			private Index index;
			private int[] lowerScores;
			private ScalarComparison[] lowerBooleanFactors;
			private int[] upperScores;
			private ScalarComparison[] upperBooleanFactors;
		}


		#endregion


		#region Private methods

		/// <summary>
		/// Writes each index column into record. An unrestricted column gets its domain maximum for
		/// an upper bound or its minimum for a lower bound, with the sense flipped on descending
		/// columns. A restricted column gets the calculated value of the comparison side that does
		/// not reference this table. A null value for a non-nullable column writes the opposite
		/// extreme instead.
		/// </summary>
		private void CalcRangeBound(ScalarComparison[] booleanFactors, ref byte[] indexValue, bool isUpper, byte[] record) {
			if (indexValue == null || indexValue.Length < indexAccessor.ValueSize)
				indexValue = new byte[indexAccessor.ValueSize];

			if (!(indexAccessor.Index.Definition is IndexVector))
				throw new TurboDBException("Cannot calculate the range bound of a calculated index.");

			// Copy values and set undefined columns to maximum (if upper limit is wanted) or minimum (if lower limit is wanted)
			for (int i = 0; i < ((IndexVector)indexAccessor.Index.Definition).Length; i++) {
				bool isUpperBound = (indexAccessor.Index.Definition.IsDescending(i)) ? !isUpper : isUpper;
				if (booleanFactors[i] == null) {
					// Set column to it's maximum/minimum value if no restriction is given for that column
					object columnValue;
					columnValue = (isUpperBound) ? Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition)[i].ColumnIndex].Domain.MaximumValue : Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition)[i].ColumnIndex].Domain.MinimumValue;
					Table.SetRecordValue(record, Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition)[i].ColumnIndex], columnValue);
				} else {
					// copy filtered field to new record buffer
					Expression exp;
					if (ReferencedIn(booleanFactors[i].LeftExpression))
						exp = booleanFactors[i].RightExpression;
					else
						exp = booleanFactors[i].LeftExpression;
					exp.Calculate();
					
					if (Convert.IsDBNull(exp.Value.Value) && !Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition).GetColumnIndex(i)].Nullable) {
						object columnValue = (isUpperBound) ? Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition)[i].ColumnIndex].Domain.MinimumValue : Table.ColumnDefinitions[((IndexVector)indexAccessor.Index.Definition)[i].ColumnIndex].Domain.MaximumValue;
						Table.SetRecordValue(record, Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition)[i].ColumnIndex], columnValue);
					} else
						Table.SetRecordValue(record, Table.ColumnDefinitions[((IndexVector)indexAccessor.Definition).GetColumnIndex(i)], exp.Value.Value);
				}
			}
			// Passes Int32.MaxValue as the record number for an upper bound and 1 for a lower
			// bound, so the bounds span every record whose indexed columns match.
			Table.CalcIndexValue(record, isUpper ? Int32.MaxValue : 1, indexAccessor.Definition, indexValue);
		}


		/// <summary>
		/// A row must be set in the row set, if one exists, and the filter must evaluate to exactly
		/// True; False and every other logical value reject it.
		/// </summary>
		private bool IsValidRecord() {
			bool rowCondition = (rowSet == null) || rowSet.Test(this.currentRecordNo);
			return rowCondition && ((filter == null) || (LogicalValue.True == filter.Evaluate()));
		}


		/// <summary>
		/// Without an index, the first record is number 1. With a lower bound, the tree search
		/// starts there, and the entry found must not exceed the upper bound. The record number is
		/// read from the first four bytes of the entry.
		/// </summary>
		private bool InternalMoveFirst() {
			bool found;
			if (indexAccessor == null) {
				found = (Table.RecordCount > 0);
				if (found) currentRecordNo = 1;
			} else {
				if (lowerIndexValue != null) {
					found = (indexAccessor.Tree.FindValue(lowerIndexValue, indexValue));
					found &= (upperIndexValue == null || Table.CompareIndexValues(indexValue, 0, upperIndexValue, 0, indexAccessor.Definition) <= 0);
				} else
					found = indexAccessor.Tree.FindFirstValue(indexValue);
				if (found) currentRecordNo = Buffers.GetInt32(indexValue, 0);
			}
			InvalidateRecBuf();
			return found;
		}


		private bool InternalMoveLast() {
			bool found;
			if (indexAccessor == null) {
				found = (table.RecordCount > 0);
				if (found) currentRecordNo = Table.RecordCount;
			} else {
				// Searches for the upper bound and falls back to the last entry when the search
				// fails. If the found entry lies above the bound, it steps back one entry. The
				// result must then be at or below the upper bound.
				if (upperIndexValue != null) {
					found = indexAccessor.Tree.FindValue(upperIndexValue, indexValue);
					if (!found)
						found = indexAccessor.Tree.FindLastValue(indexValue);
					else if (Table.CompareIndexValues(indexValue, 0, upperIndexValue, 0, indexAccessor.Definition) > 0)
						found = indexAccessor.Tree.FindPriorValue(indexValue, indexValue);
					if (found) found = (Table.CompareIndexValues(indexValue, 0, upperIndexValue, 0, indexAccessor.Definition) <= 0);
				} else 
					found = indexAccessor.Tree.FindLastValue(indexValue);
				if (found) currentRecordNo = Buffers.GetInt32(indexValue, 0);
			}
			InvalidateRecBuf();
			return found;
		}


		/// <summary>
		/// indexValue holds the current entry and is the starting point of the next search, so it
		/// carries the index position. Without an index, the record number counts up to
		/// RecordCount.
		/// </summary>
		private bool InternalMoveNext() {
			bool found;
			if (indexAccessor == null) {
				found = (currentRecordNo < table.RecordCount);
				if (found) currentRecordNo++;
			} else {
				found = indexAccessor.Tree.FindNextValue(indexValue, indexValue);
				if (found) found &= (upperIndexValue == null || Table.CompareIndexValues(indexValue, 0, upperIndexValue, 0, indexAccessor.Definition) <= 0);
				if (found) currentRecordNo = Buffers.GetInt32(indexValue, 0);
			}
			InvalidateRecBuf();
			return found;
		}


		/// <summary>
		/// Mirrors InternalMoveNext, stopping at record 1 or below the lower bound.
		/// </summary>
		private bool InternalMovePrior() {
			bool found;
			if (indexAccessor == null) {
				found = (currentRecordNo > 1);
				if (found) currentRecordNo--;
			} else {
				found = indexAccessor.Tree.FindPriorValue(indexValue, indexValue);
				if (found) found = (lowerIndexValue == null || Table.CompareIndexValues(indexValue, 0, lowerIndexValue, 0, indexAccessor.Definition) >= 0);
				if (found) currentRecordNo = Buffers.GetInt32(indexValue, 0);
			}
			InvalidateRecBuf();
			return found;
		}


		/// <summary>
		/// Every move clears both the record flag and all long-value flags, so fields reload after
		/// navigation.
		/// </summary>
		private void InvalidateRecBuf() {
			recBufUpdated = false;
			for (int i = 0; i < currentLongValues.Length; i++)
				currentLongValues[i].updated = false;
		}


		/// <summary>
		/// Matches column references by this accessor's name, not its alias. It compares against
		/// the column's table name or, for renamed fields, the base table name.
		/// </summary>
		private bool ReferencedIn(Expression expression) {
			TableSearchVisitor visitor = new TableSearchVisitor(this.name);
			expression.Traverse(visitor);
			return visitor.Result;
		}



		private class TableSearchVisitor : IExpressionVisitor {

			public TableSearchVisitor(string tableName) {
				this.tableName = tableName;
				this.result = false;
			}

			public bool Result { get { return this.result; } }

			#region IExpressionVisitor Members

			/// <summary>
			/// Returns false once a match has been found; the result never resets to false.
			/// </summary>
			public bool Perform(Object node) {
				if (node is ColumnReference) {
					if ((((ColumnReference)node).Field is RecordField) && ((RecordField)((ColumnReference)node).Field).TableName.IsTdbIdentifierEqual(this.tableName)) {
						result = true;
					} else if ((((ColumnReference)node).Field is RenameField) && ((RenameField)((ColumnReference)node).Field).BaseTableName.IsTdbIdentifierEqual(this.tableName)) {
						result = true;
					}
				}
				return !result;
			}

			#endregion

			private string tableName;
			private bool result;
		}
		#endregion


		#region Private variables

		private string name;
		private string tableAlias;
		private Table table;
		private Encryption encryption;
		private FieldList fields;
		// Provides access to the "current"-record
		private int currentRecordNo;
		private byte[] currentRecord;
		// Defines whether the long value buffer is up to date or not
		private RecordBlob[] currentLongValues;
		/// <summary>
		/// True once currentRecord holds the record at currentRecordNo; cleared by every move and
		/// by CancelNew, CancelEdit and Delete.
		/// </summary>
		private bool recBufUpdated;
		// Optimization: the IndexAccessor can be shared by Accessors. 
		// Only Accessors with the same BTree pointer in indexTree
		// modify the tree members
		private IndexAccessor indexAccessor;
		// The lower and upper limit of the filtered index
		private byte[] lowerIndexValue;
		private byte[] upperIndexValue;
		// reserve index in whcih the records are stored
		private bool reverseIndex;
		// The condition that all records must meet
		private SearchCondition filter;
		// Contains all records that belong to this view (set by JoinedAccessor)
		private RowSet rowSet;
		// Used to buffer index values for searching
		private byte[] indexValue;
		// Used to improve performance during edit operations
		private byte[] savedRecord;
		#endregion

	}

}
