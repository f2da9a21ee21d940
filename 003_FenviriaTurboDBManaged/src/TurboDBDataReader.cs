using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using Fenviria.Utilities;
using System.Collections.Generic;


namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Forward-only reader over the command's result sets; position tracks whether the current
	/// cursor is before, on or past its rows.
	/// </summary>
	public sealed class TurboDBDataReader : DbDataReader
	{

		private enum Position { Start, Data, End }

		internal TurboDBDataReader(Command command, int affectedRecords, TurboDBConnection connection)
		{
			this.command = command;
			// The result sets are copied, so later changes to the command's list leave this
			// reader's cursors unchanged.
			cursors = new List<ICursor>(command.ResultSets);
			cursorIndex = 0;
			this.affectedRecords = affectedRecords;
			this.connection = connection;
			// Add the reference to the underlying command
			this.command.IncRefCount();
		}


		/// <summary>
		/// Gets a value indicating whether there is at least one more row of data available
		/// to be retrieved.
		/// </summary>
		public override bool HasRows
		{
			get
			{
				// No result sets means no rows. Once reading has begun true is returned even after
				// the end, and at Start MoveFirst is called, which moves the cursor.
				if (cursorIndex >= cursors.Count) return false;
				if (position != Position.Start) return true;
				return cursors[cursorIndex].MoveFirst();
			}
		}


		/// <summary>
		/// Indicates the indexed column of the specified row of the result table of the result set.
		/// </summary>
		/// <param name="ordinal">The index of the column to retrieve, within the index set.</param>
		/// <override/>
		public override object this[int ordinal]
		{
			get { return GetValue(ordinal); }
		}


		/// <override/>
		public override System.Collections.IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this, connection != null);
		}


		/// <summary>
		/// <para>Gets a value that indicates the number of rows that were inserted, updated, and deleted
		/// for the connection that executed the command.
		/// </para>
		/// <para>For Creation of a Table or an index, this will always return -1.
		/// </para>
		/// <para>For an Update, Insert, or Delete command, this will return the number of rows affected.
		/// </para>
		/// </summary>
		/// <remarks>
		/// If the command is an Update, Insert, or Delete command, then this will return the number of rows affected.
		/// </remarks>
		public override int RecordsAffected
		{
			get { return affectedRecords; }
		}


		/// <override/>
		public override bool IsClosed
		{
			get { return command == null; }
		}


		/// <summary>
		/// Reads the next row from the cursor's result table from a sequence of 
		/// multiple result tables.
		/// </summary>
		/// <returns>True if another row is available, false otherwise.</returns>
		public override bool Read()
		{
			AssertOpen();

			bool result;
			try
			{
				// The first Read of a result set calls MoveFirst, and later ones MoveNext; an
				// empty set leaves position at Start. A command without result sets has no rows.
				if (cursorIndex >= cursors.Count)
					result = false;
				else if (position == Position.Start)
				{
					// Skip empty result sets
					result = cursors[cursorIndex].MoveFirst();
					if (result) position = Position.Data;
				}
				else
				{
					result = cursors[cursorIndex].MoveNext();
					if (!result) position = Position.End;
				}
			}
			catch (TurboDBObjectUnavailableException)
			{
				throw new TurboDBException("The result set is unavailable. The database connection may have been closed or the schema altered.");
			}
			return result;
		}


		/// <override/>
		public override bool NextResult()
		{
			AssertOpen();

			// Advancing resets position so the next Read starts at the new set's first row; the
			// last set is never passed.
			if (cursorIndex < cursors.Count - 1)
			{
				++cursorIndex;
				position = Position.Start;
				return true;
			}
			return false;
		}


		/// <override/>
		public override void Close()
		{
			// Close is safe to repeat for cursors and command, but closes the owned connection
			// each time.
			if (cursors != null)
			{
				cursors.Clear();
				cursors = null;
			}
			if (command != null)
			{
				command.DecRefCount();
				command = null;
			}

			// Close connection if the data reader was retrieved from a TurboDBCommand.ExecuteReader call -
			// The corresponding TurboDBConnection has to be set.
			if (connection != null)
			{
				connection.Close();
			}
		}


		/// <override/>
		public override int Depth
		{
			get { return 0; }
		}


		/// <override/>
		public override DataTable GetSchemaTable()
		{
			DataTable schemaTable = null;
			if (cursorIndex >= cursors.Count)
				return schemaTable;

			schemaTable = new DataTable();

			// Get the primary key of the cursor's underlying table...
			// if there is none, take the first key available...
			Key primaryKey = cursors[cursorIndex].PrimaryKey;
			// With no primary key the first available key stands in, and IsKey is computed from
			// it.
			if (primaryKey == null)
			{
				foreach (Key key in cursors[cursorIndex].Keys)
				{
					primaryKey = key; break;
				}
			}

			// Fill Columns
			schemaTable.Columns.Add("ColumnName", typeof(string));	// row[SchemaTableColumn.ColumnName]

			// row[SchemaTableColumn.ColumnOrdinal]
			schemaTable.Columns.Add("ColumnOrdinal", typeof(int));

			// row[SchemaTableColumn.ColumnSize] 
			// TypeCode: Strings, Blobs
			schemaTable.Columns.Add("ColumnSize", typeof(int));

			// row[SchemaTableColumn.NumericPrecision]
			// TypeCode: Float
			schemaTable.Columns.Add("NumericPrecision", typeof(int));

			// row[SchemaTableColumn.NumericScale] 
			// TypeCode: Float
			schemaTable.Columns.Add("NumericScale", typeof(int));

			// row[SchemaTableColumn.DataType] 
			schemaTable.Columns.Add("DataType", typeof(System.Type));
			schemaTable.Columns.Add("ProviderType", typeof(TurboDBType));

			// row[SchemaTableColumn.IsLong]
			schemaTable.Columns.Add("IsLong", typeof(bool));

			// row[SchemaTableColumn.AllowDBNull]
			schemaTable.Columns.Add("AllowDBNull", typeof(bool));

			// row[SchemaTableColumn.IsReadOnly]
			schemaTable.Columns.Add("IsReadOnly", typeof(bool));

			// row[SchemaTableColumn.IsRowVersion]
			schemaTable.Columns.Add("IsRowVersion", typeof(bool));

			// row[SchemaTableColumn.IsUnique]
			schemaTable.Columns.Add("IsUnique", typeof(bool));

			// row[SchemaTableColumn.IsKey]
			schemaTable.Columns.Add("IsKey", typeof(bool));

			// row[SchemaTableColumn.IsAutoIncrement]
			schemaTable.Columns.Add("IsAutoIncrement", typeof(bool));

			// row[SchemaTableColumn.BaseSchemaName]
			schemaTable.Columns.Add("BaseSchemaName", typeof(string));

			// row[SchemaTableColumn.BaseCatalogName]
			schemaTable.Columns.Add("BaseCatalogName", typeof(string));

			// row[SchemaTableColumn.BaseTableName]
			schemaTable.Columns.Add("BaseTableName", typeof(string));

			// row[SchemaTableColumn.BaseColumnName]
			schemaTable.Columns.Add("BaseColumnName", typeof(string));


			// row[SchemaTableOptionalColumn.IsExpression]
			schemaTable.Columns.Add("IsExpression", typeof(bool));



			// Fill Rows
			int i;
			Field field;
			object[] rowData;
			bool isKeyField;
			bool partOfPrimKey;
			for (i = 0; i < cursors[cursorIndex].Fields.Count; i++)
			{
				field = cursors[cursorIndex].Fields[i];
				rowData = new object[19];
				rowData[0] = field.Name;			// row[SchemaTableColumn.ColumnName] - Is "" if no column name could be retrieved

				// ColumnOrdinal is zero-based here; the first column reports 0.
				rowData[1] = i;		// row[SchemaTableColumn.ColumnOrdinal]
				
				switch (field.Domain.BaseType)
				{
					case TurboDBType.String:
					case TurboDBType.WideString:
						rowData[2] = ((StringDomain)field.Domain).MaxLength;
						break;
					case TurboDBType.Memo:
					case TurboDBType.WideMemo:
					case TurboDBType.Blob:
						// Long types report int.MaxValue as size, marking them unbounded.
						rowData[2] = int.MaxValue;	// row[SchemaTableColumn.ColumnSize]
						break;
					default:
						rowData[2] = 0;				// row[SchemaTableColumn.ColumnSize]
						break;
				}
			
				if (field.Domain.BaseType == TurboDBType.Float)
				{
					rowData[3] = ((DecimalDomain)(field.Domain)).Precision;	// row[SchemaTableColumn.NumericPrecision]
				}
				else
					rowData[3] = null;			// row[SchemaTableColumn.NumericPrecision]

				rowData[4] = 0;					// row[SchemaTableColumn.NumericScale] - Is always 0 (invalid)
				rowData[5] = TurboDBConnection.MapTurboDBTypeToType(field.Domain.BaseType);		// row[SchemaTableColumn.DataType]
				rowData[6] = field.Domain.BaseType;	// row[SchemaTableColumn.ProviderType]
				rowData[7] =					// row[SchemaTableColumn.IsLong]
					(field.Domain.BaseType == TurboDBType.Memo || 
					field.Domain.BaseType == TurboDBType.WideMemo ||
					field.Domain.BaseType == TurboDBType.Blob);
					
				rowData[8] = field.Domain.Nullable;	// row[SchemaTableColumn.AllowDBNull]

				rowData[9] = field.Domain.BaseType == TurboDBType.AutoInc;	// row[SchemaTableColumn.IsReadOnly] - AutoIncs are not writable
				
				rowData[10] = false;					// row[SchemaTableColumn.IsRowVersion] - Can't be provided, always false
				
				// set IsUnique column if the field is an AutoInc or the only column of a key
				isKeyField = field.Domain.BaseType == TurboDBType.AutoInc;
				if (!isKeyField)
				{
					foreach (Key key in cursors[cursorIndex].Keys)
					{
						if (key.ColumnCount == 1 && key.GetColumnIndex(0) == i) 
							isKeyField = true;
					}
				}
				rowData[11] = isKeyField;				// row[SchemaTableColumn.IsUnique]

				
				// Is the field part of the primary key?
				partOfPrimKey = field.Domain.BaseType == TurboDBType.AutoInc;
				// AutoInc columns always count as key columns, even outside every key.
				if (!partOfPrimKey)
				if (primaryKey != null)
				{
					for (int ki = 0; ki < primaryKey.ColumnCount; ki++)
					{
						if (primaryKey.GetColumnIndex(ki) == i)
							partOfPrimKey = true;
					}
				}


				rowData[12] = partOfPrimKey;									// row[SchemaTableColumn.IsKey] - returns True only if the column is part of a primary key
				rowData[13] = field.Domain.BaseType == TurboDBType.AutoInc;	// row[SchemaTableColumn.IsAutoIncrement] - true iff column is an autoinc
				rowData[14] = "";					// row[SchemaTableColumn.BaseSchemaName]
				rowData[15] = "";					// row[SchemaTableColumn.BaseCatalogName]
				rowData[16] = field.BaseTableName;	// row[SchemaTableColumn.BaseTableName]
				// Base table names starting with '_' are pseudo-tables and are reported as empty.
				if (((string)rowData[16]).StartsWith("_"))	// Drop Pseudo-Table-Names...
					rowData[16] = "";
				rowData[17] = field.BaseName;		// row[SchemaTableColumn.BaseColumnName]
				rowData[18] = false;				// row[SchemaTableOptionalColumn.IsExpression]

				schemaTable.Rows.Add(rowData);
			}

			return schemaTable;
		}


		/// <override/>
		public override bool GetBoolean(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetLong(false) != 0;
		}


		/// <override/>
		public override string GetString(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetString(false);
		}


		/// <override/>
		public override byte GetByte(int i)
		{
			AssertData();

			return (byte)cursors[cursorIndex].Fields[i].GetLong(false);
		}


		/// <override/>
		public override int GetInt32(int i)
		{
			AssertData();

			return (int)cursors[cursorIndex].Fields[i].GetLong(false);
		}


		/// <override/>
		public override long GetInt64(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetLong(false);
		}


		/// <override/>
		public override double GetDouble(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetDouble(false);
		}


		/// <override/>
		public override decimal GetDecimal(int i)
		{
			AssertData();

			return (decimal)cursors[cursorIndex].Fields[i].GetDouble(false);
		}


		/// <override/>
		public override DateTime GetDateTime(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetDateTime(false);
		}


		/// <override/>
		public override Guid GetGuid(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetGuid(false);
		}


		/// <override/>
		public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset,
			int length)
		{
			AssertData();

			long bytesToCopy;

			Blob blob = cursors[cursorIndex].Fields[i].GetBits(false);
			long blobLength = blob.Length;
			// Stored blobs carry a two-byte prefix; it is skipped on read. A 10-byte blob yields 8
			// data bytes copied from offset 2.
			if (blobLength > 0) blobLength -= 2;	// First two bytes not needed for most applications
			if (buffer == null)
			{
				// Return the number of bytes of the underlying data source field...
				bytesToCopy = blobLength;
			}
			else 
			{
				// The copy is trimmed to the end of the data; the return is the count copied.
				if (fieldOffset + length >= blobLength)
					length = (int)(blobLength - fieldOffset);
				Array.Copy(blob.Data, 2 + fieldOffset, buffer, bufferOffset, length);
				// Return the number of bytes read
				bytesToCopy = length;
			}

			return bytesToCopy;
		}


		/// <override/>
		public override bool IsDBNull(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].IsDBNull;
		}


		/// <override/>
		public override object this[string name]
		{
			get 
			{
				return GetValue(GetOrdinal(name));
			}
		}


		/// <override/>
		public override object GetValue(int i)
		{
			AssertData();

			if (i < 0 || i >= cursors[cursorIndex].ColumnCount) throw new System.IndexOutOfRangeException("Invalid column index.");

			object result;
			if (cursors[cursorIndex].Fields[i].IsDBNull)
				result = Convert.DBNull;
			else
				switch (cursors[cursorIndex].Fields[i].Domain.BaseType)
				{
					case TurboDBType.AutoInc:
					case TurboDBType.Integer:
						result = (int)cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Blob:
						// The array size uses the full length minus the two-byte prefix, matching
						// GetBytes.
						long blobSize = GetBytes(i, 0, null, 0, 0);
						result = new byte[blobSize];
						if (blobSize > 0) GetBytes(i, 0, (byte[])result, 0, (int)blobSize);
						break;
					case TurboDBType.Boolean:
						result = cursors[cursorIndex].Fields[i].GetLong(false) != 0;
						break;
					case TurboDBType.Byte:
						result = (byte)cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Enum:
					case TurboDBType.Link:
					case TurboDBType.Relation:
						result = cursors[cursorIndex].Fields[i].IsDBNull ? Convert.DBNull : cursors[cursorIndex].Fields[i].GetString(false);
						break;
					case TurboDBType.SmallInt:
						result = (short)cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.String:
					case TurboDBType.Memo:
					case TurboDBType.WideString:
					case TurboDBType.WideMemo:
						result = cursors[cursorIndex].Fields[i].GetString(false);
						break;
					case TurboDBType.Date:
					case TurboDBType.Time:
					case TurboDBType.DateTime:
						result = cursors[cursorIndex].Fields[i].GetDateTime(false);
						break;
					case TurboDBType.Guid:
						result = cursors[cursorIndex].Fields[i].GetGuid(false);
						break;
					case TurboDBType.LargeInt:
						result = cursors[cursorIndex].Fields[i].GetLong(false);
						break;
					case TurboDBType.Float:
						result = cursors[cursorIndex].Fields[i].GetDouble(false);
						break;
					default:
						result = null;
						break;
				}

			return result;
		}


		/// <override/>
		public override Type GetFieldType(int i)
		{
			AssertOpen();

			System.Type result = null;
			switch (cursors[cursorIndex].Fields[i].Domain.BaseType)
			{
				case TurboDBType.String:
				case TurboDBType.Memo:
				case TurboDBType.Enum:
				case TurboDBType.Link:
				case TurboDBType.Relation:
				case TurboDBType.WideString:
				case TurboDBType.WideMemo:
					result = typeof(string);
					break;
				case TurboDBType.Boolean:
					result = typeof(bool);
					break;
				case TurboDBType.Byte:
					result = typeof(byte);
					break;
				case TurboDBType.SmallInt:
					result = typeof(short);
					break;
				case TurboDBType.AutoInc:
				case TurboDBType.Integer:
					result = typeof(int);
					break;
				case TurboDBType.LargeInt:
					result = typeof(long);
					break;
				case TurboDBType.Float:
					result = typeof(double);
					break;
				case TurboDBType.Date:
				case TurboDBType.Time:
				case TurboDBType.DateTime:
					result = typeof(DateTime);
					break;
				case TurboDBType.Guid:
					result = typeof(Guid);
					break;
				case TurboDBType.Blob:
					result = typeof(byte[]);
					break;
				default:
					result = null;
					break;
			}
			return result;
		}


		/// <override/>
		public override int GetValues(object[] values)
		{
			// The caller's array must hold FieldCount values; no shorter length is checked.
			for (int i = 0; i < FieldCount; i++)
			{
				values[i] = GetValue(i);
			}
			return FieldCount;
		}


		/// <override/>
		public override string GetName(int i)
		{
			AssertOpen();

			return cursors[cursorIndex].Fields[i].Name;
		}


		/// <override/>
		public override int FieldCount
		{
			get 
			{ 
				AssertOpen();
				int result;
				// A past-the-end index or null cursor gives zero columns instead of an exception.
				if (cursorIndex >= cursors.Count || cursors[cursorIndex] == null)
					result = 0;
				else
					result = cursors[cursorIndex].ColumnCount;
				return result;
			}
		}


		/// <override/>
		public override int GetOrdinal(string name)
		{
			AssertOpen();

			int result = -1;
			for (int i = 0; i < FieldCount; i++)
			{
				// Names are matched by TurboDB identifier rules, and the first match wins for
				// duplicates.
				if (StringExtensions.IsTdbIdentifierEqual(cursors[cursorIndex].Fields[i].Name, name))
				{
					result = i;
					break;
				}
			}

			if (result < 0) throw new System.IndexOutOfRangeException(name);
			else
				return result;
		}


		/// <override/>
		public override string GetDataTypeName(int i)
		{
			AssertOpen();

			return cursors[cursorIndex].Fields[i].Domain.ToString();
		}


		/// <override/>
		public override float GetFloat(int i)
		{
			AssertData();

			return (float)cursors[cursorIndex].Fields[i].GetDouble(false);
		}


		/// <override/>
		public override long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset,
			int length)
		{
			AssertData();

			long bytesToCopy;

			string s = cursors[cursorIndex].Fields[i].GetString(false);
			long sLength = s.Length;

			if (buffer == null)
			{
				// Return the number of characters of the underlying data source field...
				bytesToCopy = sLength;
			}
			else 
			{
				if (fieldOffset + length >= sLength)
					length = (int)(sLength - fieldOffset);
				// Like GetBytes, the copy is trimmed to the string end and the return is the
				// characters copied.
				s.CopyTo((int)fieldOffset, buffer, bufferOffset, length);
				// Return the number of characters read
				bytesToCopy = length;
			}

			return bytesToCopy;
		}


		/// <override/>
		public override char GetChar(int i)
		{
			AssertData();

			return cursors[cursorIndex].Fields[i].GetString(false)[0];
		}


		/// <override/>
		public override short GetInt16(int i)
		{
			AssertData();

			return (short)cursors[cursorIndex].Fields[i].GetLong(false);
		}

		#region IDisposable Members
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();

			base.Dispose(disposing);
		}

		#endregion


		/// <summary>
		/// Creates tableName with the current result set's columns and domains, then copies its
		/// rows from the start, whatever has already been read.
		/// </summary>
		public void SaveToTable(TurboDBConnection connection, string tableName)
		{
			if (string.IsNullOrEmpty(tableName))
				throw new ArgumentNullException("table name");

			// Create column definition list
			ColumnDefinitionList colDefs = new ColumnDefinitionList();
			for (int i = 0; i < this.cursors[cursorIndex].ColumnCount; i++)
				colDefs.Add(ColumnDefinition.CreateColumnDefinition(cursors[cursorIndex].Fields[i].Name, cursors[cursorIndex].Fields[i].Domain));

			// Create table
			connection.Session.CreateBaseTable(tableName, 0, EncryptionAlgorithm.Default, null, colDefs, null,
				null, null);
			BaseTable newTable = (BaseTable)connection.Session.GetTable(tableName);

			// Copy data 
			Accessor accessor = new Accessor(newTable, (string)null, "SaveAccessor");
			bool isLooping = this.cursors[cursorIndex].MoveFirst();
			while (isLooping)
			{
				accessor.AddNew();
				for (int i = 0; i < this.cursors[cursorIndex].ColumnCount; i++)
					accessor.Fields[i].Value = this.cursors[cursorIndex].Fields[i].Value;
				accessor.Post();
				isLooping = cursors[cursorIndex].MoveNext();
			}

			// Commit changes
			connection.Session.MainCatalog.CommitChanges();

			accessor.Dispose();
			connection.Session.CloseBaseTable(newTable);
		}


		private void AssertOpen()
		{
			if (IsClosed)
				throw new InvalidOperationException("TurboDB data reader is not open.");
		}


		private void AssertResultSet()
		{
			if (cursorIndex >= cursors.Count)
				throw new InvalidOperationException("TurboDB data reader has no current result set.");
		}


		private void AssertData()
		{
			AssertOpen();

			if (position != Position.Data)
				throw new InvalidOperationException("TurboDB data reader has no current data record.");
		}


		#region Private Fields
		private TurboDBConnection connection;
		private Command command;
		private List<ICursor> cursors;
		private int cursorIndex;
		private Position position;
		private int affectedRecords;
		#endregion // Private Fields

	} // class TurboDBDataReader
}
