/*
 * Presents the result sets of an executed engine Command through the ADO.NET data reader
 * interface. The constructor copies command.ResultSets into a list of cursors and takes its own
 * reference on the Command, which Close gives back. Close also clears the cursors and closes the
 * connection when one was handed in. cursorIndex selects the current result set and position
 * tracks Start, Data or End within it: Read moves the cursor, NextResult advances the index, and
 * each typed getter reads the current cursor's Fields after AssertData confirms a row is current.
 * SaveToTable copies the current result set into a new base table.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
	public sealed class TurboDBDataReader : DbDataReader {
		#region Private

		/// <summary>
		/// connection is non-null only when CommandBehavior.CloseConnection was requested.
		/// </summary>
		internal TurboDBDataReader(Command command, int affectedRecords, TurboDBConnection connection) {
			this.command = command;
			cursors = new List<ICursor>(command.ResultSets);
			cursorIndex = 0;
			this.affectedRecords = affectedRecords;
			this.connection = connection;
			this.command.IncRefCount();
		}

		private enum Position {
			Start, Data, End 
		}
		#endregion
		#region New Methods

		/// <summary>
		/// Before the first Read this probes with MoveFirst while position stays Start, so the next
		/// Read calls MoveFirst again and still returns the first row. After any successful Read it
		/// returns true, even at End.
		/// </summary>
		public override bool HasRows {
			get {
				if (cursorIndex >= cursors.Count) {
					return false;
				} else {
					if (position != Position.Start) {
						return true;
					} else {
						return cursors[cursorIndex].MoveFirst();
					}
				}
			}
		}

		public override object this[int ordinal] {
			get {
				return GetValue(ordinal);
			}
		}

		public override System.Collections.IEnumerator GetEnumerator() {
			// DbEnumerator closes the reader at the end of enumeration only when the reader owns a
			// connection.
			return new DbEnumerator(this, (connection != null));
		}

		// remaining public for !framework methods

		public override int RecordsAffected {
			get {return affectedRecords;}
		}
		#endregion
		#region PUBLIC INTERFACE TO ABOVE
		public override bool IsClosed {
			get {
				// A reader counts as closed once Close has cleared command.
				return command == null;
			}
		}

		/// <summary>
		/// From Start it calls MoveFirst and from Data or End it calls MoveNext. An empty result
		/// set leaves position at Start, so each further Read tries MoveFirst again.
		/// </summary>
		public override bool Read() {
			AssertOpen();
			bool retVal;
			if (cursorIndex >= cursors.Count) {
				return false;
			}
			try {
				if (position == Position.Start) {
					// Read assumes a current result set; with none, it returns false above.
					retVal = cursors[cursorIndex].MoveFirst();
					if (retVal) {
						position = Position.Data;
					}
				} else {
					retVal = cursors[cursorIndex].MoveNext();
					if (!retVal) {
						position = Position.End;
					}
				}
			} catch (TurboDBObjectUnavailableException) {
				// The engine exception is replaced with a TurboDBException that carries a readable
				// message.
				throw new TurboDBException("The result set is unavailable. The database connection may have been closed or the schema altered.");
			}
			return retVal;
		}

		/// <summary>
		/// With two result sets the first call moves from 0 to 1 and returns true. Later calls
		/// return false and keep index 1. Each new set starts at Start, so Read must be called
		/// before getters.
		/// </summary>
		public override bool NextResult() {
			AssertOpen();
			if (cursorIndex < cursors.Count - 1) {
				cursorIndex++;
				position = Position.Start;
				return true;
			} 
			return false;		
		}

		public override void Close() {
			if (cursors != null) {
				cursors.Clear();
				cursors = null;
			}
			if (command != null) {
				command.DecRefCount();
				command = null;
			}
			// Only set for CloseConnection, so closing the reader closes the caller's connection
			// only in that mode.
			if (connection != null) {
				connection.Close();
			}
		}

		public override int Depth {
			get { return 0; }
		}

		/// <summary>
		/// Booleans are read as integers; any nonzero value is true.
		/// </summary>
		public override bool GetBoolean(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetLong(false) != 0;
		}

		public override string GetString(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetString(false);
		}

		/// <summary>
		/// The integer is narrowed with a plain cast, so it is not range-checked here.
		/// </summary>
		public override byte GetByte(int i) {
			AssertData();
			return (byte)cursors[cursorIndex].Fields[i].GetLong(false);
		}

		public override int GetInt32(int i) {
			AssertData();
			return (Int32)cursors[cursorIndex].Fields[i].GetLong(false);
		}

		public override Int64 GetInt64(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetLong(false);
		}

		public override double GetDouble(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetDouble(false);
		}

		public override decimal GetDecimal(int i) {
			AssertData();
			// The value goes through double, so it carries only double precision.
			return (decimal) cursors[cursorIndex].Fields[i].GetDouble(false);
		}

		public override DateTime GetDateTime(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetDateTime(false);
		}

		public override Guid GetGuid(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].GetGuid(false);
		}

		/// <summary>
		/// If buffer is null, then the size of the field is returned in length.
		/// As much as possible is copied to buffer.
		/// </summary>
		/// <returns>length of data or data read.</returns>
		public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length) {
			AssertData();
			Int64 retLen;
			Utilities.Blob data = cursors[cursorIndex].Fields[i].GetBits(false);
			long dataLength = data.Length;
			if (dataLength > 0) {
				dataLength -= 2;
			}
			if (buffer == null)	{
				retLen = dataLength;
			} else {
				if (fieldOffset + length >= dataLength) {
					length = (int)(dataLength - fieldOffset);
				}
				Array.Copy(data.Data, (int)(2 + fieldOffset), buffer, bufferOffset, length);
				// Returns the number of bytes copied by this call.
				retLen = length;
			}
			return retLen;
		}

		public override bool IsDBNull(int i) {
			AssertData();
			return cursors[cursorIndex].Fields[i].IsDBNull;
		}

		public override object this[string name] {
			get {
				return GetValue(GetOrdinal(name));
			}
		}

		/// <summary>
		/// Unlike GetFieldType it needs a current row. Null fields return DBNull, and base types
		/// not listed below return null.
		/// </summary>
		public override object GetValue(int i) {
			AssertData();
			if (i < 0 || i >= cursors[cursorIndex].ColumnCount) {
				throw new IndexOutOfRangeException("Invalid column index.");
			}
			object retVal;
			if (cursors[cursorIndex].Fields[i].IsDBNull) {
				retVal = Convert.DBNull;
			} else {
				switch (cursors[cursorIndex].Fields[i].Domain.BaseType) {
					case TurboDBType.AutoInc:
					case TurboDBType.Integer:
						retVal = (Int32) cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Blob:
						// The array is sized without the 2-byte prefix and filled through GetBytes
						// from offset 0.
						retVal = new Byte[cursors[cursorIndex].Fields[i].GetBits(false).Length - 2];
						GetBytes(i, 0, (Byte[]) retVal, 0, (int) cursors[cursorIndex].Fields[i].GetBits(false).Length - 2);
						break;
					case TurboDBType.Boolean:
						retVal = (cursors[cursorIndex].Fields[i].GetLong(false) != 0);
						break;
					case TurboDBType.Byte:
						retVal = (Byte)cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Link:
					case TurboDBType.Enum:
						retVal = (cursors[cursorIndex].Fields[i].IsDBNull) ? Convert.DBNull : cursors[cursorIndex].Fields[i].GetString(false);
						break;
					case TurboDBType.SmallInt:
						retVal = (Int16) cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.String:
					case TurboDBType.Memo:
					case TurboDBType.WideString:
					case TurboDBType.WideMemo:
						retVal = cursors[cursorIndex].Fields[i].GetString(false);
						break;
					case TurboDBType.Time:
					case TurboDBType.Date:
					case TurboDBType.DateTime:
						retVal = cursors[cursorIndex].Fields[i].GetDateTime(false);
						break;
					case TurboDBType.Guid:
						retVal = cursors[cursorIndex].Fields[i].GetGuid(false);
						break;
					case TurboDBType.LargeInt:
						retVal = cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Float:
						retVal = cursors[cursorIndex].Fields[i].GetDouble(false);
						break;
					default:
						retVal = null;
						break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Only an open reader is required, so column types can be read before the first Read.
		/// </summary>
		public override Type GetFieldType(int i) {
			AssertOpen();
			Type retval = null;
			switch (cursors[cursorIndex].Fields[i].Domain.BaseType) {
				case TurboDBType.Byte:
					retval = typeof(Byte);
					break;
				case TurboDBType.SmallInt:
					retval = typeof(Int16);
					break;
				case TurboDBType.AutoInc:
				case TurboDBType.Integer:
					retval = typeof(Int32);
					break;
				case TurboDBType.LargeInt:
					retval = typeof(Int64);
					break;
				case TurboDBType.Boolean:
					retval = typeof(Boolean);
					break;
				case TurboDBType.Float:
					retval = typeof(double);
					break;
				case TurboDBType.Time: // DateTime has no let's say "just hour, minute, second" type
				case TurboDBType.Date: // DateTime has no let's say "just day/month/year" type
				case TurboDBType.DateTime:
					retval = typeof(DateTime);
					break;
				case TurboDBType.String:
				case TurboDBType.Memo:
				case TurboDBType.Link:
				case TurboDBType.Relation:
				case TurboDBType.Enum:
				case TurboDBType.WideString:
				case TurboDBType.WideMemo:
					retval = typeof(string);
					break;
				case TurboDBType.Guid:
					retval = typeof(Guid);
					break;
				case TurboDBType.Blob:
					retval = typeof(Byte[]);
					break;
				default:
					retval = null;
					break;				
			}
			return retval;
		}

		/// <summary>
		/// values must hold at least FieldCount items, or the loop throws IndexOutOfRangeException.
		/// </summary>
		public override int GetValues(object[] values) {
			for (int i = 0; i < FieldCount; i++) {
				values[i] = GetValue(i);
			}
			return FieldCount;
		}

		#endregion

		#region DbDataReader abstract members
		public override string GetName(int i) {
			AssertOpen();
			return cursors[cursorIndex].Fields[i].Name;
		}

		/// <summary>
		/// Returns 0 when the index is past the last result set.
		/// </summary>
		public override int FieldCount {
			get { 
				AssertOpen();
				int d = 0;
				if (cursorIndex >= cursors.Count || cursors[cursorIndex] == null) {
					d = 0;
				} else {
					d = cursors[cursorIndex].ColumnCount;
				}
				return d;
			}
		}

		/// <summary>
		/// Returns the first column whose name matches under IsTdbIdentifierEqual. The exception
		/// message is the name that was looked up.
		/// </summary>
		public override int GetOrdinal(string name) { 
			AssertOpen();
			int idx = -1;
			for (int i = 0; i < FieldCount; i++) {
				if (Utilities.StringExtensions.IsTdbIdentifierEqual(cursors[cursorIndex].Fields[i].Name, name)) {
					idx = i;
					break;
				}
			}
			if (idx < 0) {
				throw new IndexOutOfRangeException(name);
			}
			return idx;
		}

		public override string GetDataTypeName(int i) {
			AssertOpen();
			return cursors[cursorIndex].Fields[i].Domain.ToString();
		}

		public override float GetFloat(int i) {
			AssertData();
			return (float)cursors[cursorIndex].Fields[i].GetDouble(false);
		}

		/// <summary>
		/// If buffer is null, then the size of the field is returned in length.
		/// As much as possible is copied to buffer.
		/// </summary>
		/// <returns>length of data or data read.</returns>
		public override long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length) {
			AssertData();
			Int64 retLen;
			string data = cursors[cursorIndex].Fields[i].GetString(false);
			long dataLength = data.Length;
			if (buffer == null)	{
				retLen = dataLength;
			} else {
				if (fieldOffset + length >= dataLength) {
					length = (int)(dataLength - fieldOffset);
				}
				data.CopyTo((int)fieldOffset, buffer, bufferOffset, length);
				retLen = length; // number of chars copied.
			}
			return retLen;
		}

		public override char GetChar(int i) {
			AssertData();
			// An empty string has no character 0, so this throws IndexOutOfRangeException.
			return cursors[cursorIndex].Fields[i].GetString(false)[0];
		}

		public override Int16 GetInt16(int i) {
			AssertData();
			return (Int16)cursors[cursorIndex].Fields[i].GetLong(false);
		}

		#endregion

		protected override void Dispose(bool disposing) {
			if (disposing) {
				Close();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Writes through the connection parameter, not the reader's own connection field. The new
		/// table copies the current result set's column names and domains, and each row is copied
		/// field by field by position.
		/// </summary>
		public void SaveToTable(TurboDBConnection connection, string tableName) {
			if (string.IsNullOrEmpty(tableName)) {
				throw new ArgumentNullException("table name");
			}
			ColumnDefinitionList cdl = new ColumnDefinitionList();
			int i = 0;
			for (i = 0; i < cursors[cursorIndex].ColumnCount; i++) {
				cdl.Add(ColumnDefinition.CreateColumnDefinition(cursors[cursorIndex].Fields[i].Name, cursors[cursorIndex].Fields[i].Domain));
			}
			connection.Session.CreateBaseTable(tableName, 0, Utilities.EncryptionAlgorithm.Default, null, cdl, null, null, null);
			BaseTable t = (BaseTable)connection.Session.GetTable(tableName);

			Accessor accessor = new Accessor(t, null, "SaveAccessor");
			// Rewinds the cursor with MoveFirst and leaves it past the last row, while position is
			// unchanged, so a Read in progress no longer matches the cursor.
			bool more = cursors[cursorIndex].MoveFirst();
			while(more) {
				accessor.AddNew();
				for (i = 0; i < cursors[cursorIndex].ColumnCount; i++) {
					accessor.Fields[i].Value = cursors[cursorIndex].Fields[i].Value;
				}
				accessor.Post();
				more = cursors[cursorIndex].MoveNext();
			}
			// Changes are committed once after all rows are posted; then the accessor is disposed
			// and the table closed.
			connection.Session.MainCatalog.CommitChanges();
			accessor.Dispose();
			connection.Session.CloseBaseTable(t);
		}

		#region Private

		private TurboDBConnection connection;
		private Command command;
		/// <summary>
		/// Snapshot of command.ResultSets taken in the constructor; it is cleared and nulled by
		/// Close.
		/// </summary>
		private List<ICursor> cursors;
		private int cursorIndex;
		/// <summary>
		/// Starts at Start (the enum's default), becomes Data after a successful MoveFirst and End
		/// when MoveNext fails.
		/// </summary>
		private Position position;
		private int affectedRecords;

		private void AssertOpen() {
			if (IsClosed) {
				throw new InvalidOperationException("TurboDB data reader is not open.");
			}
		}
		
		private void AssertResultSet() {
			if (cursorIndex >= cursors.Count) {
				throw new InvalidOperationException("TurboDB data reader has no current result set.");
			}
		}
		
		private void AssertData() {
			AssertOpen();
			// Getters work only between a Read that returns true and the Read that returns false.
			if (position != Position.Data) {
				throw new InvalidOperationException("TurboDB data reader has no current data record.");
			}
		}
		#endregion
	}
}
