/*
 * Describes a full-text index and how it is stored and validated. Its keys have two levels: the
 * dictionary table's AutoInc word id and the number of the indexed column in the base table.
 * Indexed columns are held as names, numbers, or both. The name-based constructor fills only
 * names, and Read fills only numbers. Prepare derives whichever list is missing and checks the
 * dictionary table's shape. Write and GetColumnIndex need the numbers, while SqlText and
 * ColumnCount need the names, so Prepare must run in between.
 */
using System.Text;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
	internal class FulltextIndexDefinition : IndexDefinition {
		[System.Flags]
		private enum FulltextIndexOptions {
			/// <summary>
			/// This bit is stored in options, and the options value is what Read and Write persist.
			/// </summary>
			AutoUpdate = 1
		}

		public FulltextIndexDefinition() {
			this.dictionaryTableName = null;
			this.indexedColumnNos = null;
			this.indexedColumnNames = null;
		}
		
		
		public FulltextIndexDefinition(string dictionaryTableName, IEnumerable<string> indexedColumnNames, bool autoUpdate) {
			this.dictionaryTableName = dictionaryTableName;
			this.indexedColumnNos = null;
			this.indexedColumnNames = new List<string>(indexedColumnNames);
			this.options = (short)0;
			if (autoUpdate) 
				this.options |= (short)FulltextIndexOptions.AutoUpdate;
		}


		public FulltextIndexDefinition(FulltextIndexDefinition source) {
			this.dictionaryTableName = source.dictionaryTableName;
			this.options = source.options;
			if (source.indexedColumnNos == null)
				this.indexedColumnNos = null;
			else
				this.indexedColumnNos = (short[])source.indexedColumnNos.Clone();
			if (source.indexedColumnNames == null)
				this.indexedColumnNames = null;
			else
				this.indexedColumnNames = new List<string>(source.indexedColumnNames);
		}
		
		
		public bool AutoUpdate {
			get { return (this.options & (short)FulltextIndexOptions.AutoUpdate) == (short)FulltextIndexOptions.AutoUpdate; }
		}


		public string DictionaryTableName {
			get { return this.dictionaryTableName; }
		}


		public int ColumnCount {
			get { return this.indexedColumnNames.Count; }
		}


		public string GetColumnName(int index) {
			return this.indexedColumnNames[index];
		}


		public short GetColumnIndex(int index) {
			return this.indexedColumnNos[index];
		}
		
		
		public override IndexDefinition Copy() {
			return new FulltextIndexDefinition(this);
		}
		

		public override short Length {
			// There are two key levels: the word id and the column number.
			get { return 2; }
		}


		public override TurboDBType GetColumnType(int level) {
			switch (level) {
				case 0 : return TurboDBType.AutoInc;	// AutoIncrement column of the dictionary table
				case 1 : return TurboDBType.SmallInt;	// Column number of indexed column of the base table
				default : throw new System.ArgumentOutOfRangeException("level");
			}
		}


		public override bool IsLongAnsiString(int level) {
			return false;
		}


		public override bool HasUndefFlag(int level) {
			return false;
		}


		public override short GetItemSize(int level) {
			switch (level) {
				case 0 : return sizeof(int);		
				case 1 : return sizeof(short);	
				default : throw new System.ArgumentOutOfRangeException("level");
			}
		}


		public override bool IsDescending(int level) {
			return false;
		}


		public override short GetKeySize() {
			// The key is a 4-byte int word id followed by a 2-byte short column number, which
			// GetItemSize also reports level by level.
			return 6; // sizeof(int) + sizeof(short)
		}


		public override bool RefersTo(string columnName) {
			// No column name is ever reported as referenced by this definition.
			return false;
		}


		public override void Parse(SqlParser parser) {
		}


		public override string SqlText {
			get {
				StringBuilder result = new StringBuilder("(");
				for (int i = 0; i < indexedColumnNames.Count; ++i) {
					if (i > 0)
						result.Append(", ");
					result.Append(string.Format("[{0}]", indexedColumnNames[i]));
				}
				// For example, columns Title and Body with dictionary Words give "([Title],
				// [Body]) DICTIONARY [Words]".
				result.Append(string.Format(") DICTIONARY [{0}]", this.dictionaryTableName));
				return result.ToString();					
			}
		}


		public override void Prepare(ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices) {
			if (this.indexedColumnNames == null) {
				this.indexedColumnNames = new List<string>(this.indexedColumnNos.Length);
				for (int i = 0; i < this.indexedColumnNos.Length; ++i)
					this.indexedColumnNames.Add(columnDefinitions[this.indexedColumnNos[i]].Name);
			} else  if (this.indexedColumnNos == null) {
				this.indexedColumnNos = new short[indexedColumnNames.Count];
				for (int i = 0; i < this.indexedColumnNames.Count; ++i)
					indexedColumnNos[i] = columnDefinitions.FindColumnIndex(indexedColumnNames[i]);
			}
			Table dictionaryTable = catalogServices.GetTable(this.dictionaryTableName, true);
			if (dictionaryTable == null)
				throw new TurboDBException("Dictionary table '{0}' not found.", null, this.dictionaryTableName);
			// A valid dictionary table has at least three columns, a string first column and a
			// byte second column. It also needs a record id column and an indication index.
			if (dictionaryTable.ColumnCount < 3 || 
				!(dictionaryTable.ColumnDefinitions[0] is StringColumnDefinition) || 
				dictionaryTable.ColumnDefinitions[1].ColumnType != TurboDBType.Byte ||
				dictionaryTable.RecordIdColDef == null || 
				dictionaryTable.IndicationIndex == null)
				throw new TurboDBException("Table '{0}' is not a valid dictionary table (1st column string, 2nd column byte, 3rd column AutoInc with indication on 1st column).", null, dictionaryTable.Name);
		}


		public override void Read(PageSite storage, ref int pos) {
			short columnCount = storage.GetInt16(ref pos);
			this.indexedColumnNos = new short[columnCount];
			for (int i = 0; i < columnCount; ++i)
				this.indexedColumnNos[i] = (short)(storage.GetInt16(ref pos) - 1);
			this.dictionaryTableName = storage.GetWPAnsiString(ref pos);
			this.options = storage.GetInt16(ref pos);
		}


		public override void Write(PageSite storage, bool longVector, ref int pos) {
			storage.SetInt16(ref pos, (short)this.indexedColumnNos.Length);
			for (int i = 0; i < this.indexedColumnNos.Length; ++i)
				storage.SetInt16(ref pos, (short)(this.indexedColumnNos[i]+1));
			// The dictionary name is written with its own length, so Read gets back the same
			// string.
			storage.SetWPAnsiString(ref pos, this.dictionaryTableName, this.dictionaryTableName.Length);
			storage.SetInt16(ref pos, this.options);
		}
		
			
		public override bool Covers(IndexDefinition definition) {
			return false;
		}


		private string dictionaryTableName;
		private List<string> indexedColumnNames;
		private short[] indexedColumnNos;
		private short options;
	}
}
