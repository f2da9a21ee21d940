/*
 * Maintains a full-text index that links words to the records containing them. A separate
 * dictionary table gives each word an id, and the index tree holds values of record number (bytes
 * 0-3), word id (4-7) and frequency (8-9). Adding or removing a record's text splits it into
 * words, resolves each word's id through an in-memory cache or the dictionary's index, and raises
 * or lowers the matching frequency entry. Queries resolve the word id, then walk the tree forward
 * while the word id still matches. The Dictionary property must be set before any lookup, and each
 * call overwrites the shared valueBufA and valueBufB.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	#region FulltextIndex

	internal class FulltextIndex : IndexAccessor {
		internal FulltextIndex(Index index)
			: base(index) {
		}




		/// <summary>
		/// Setting the dictionary also builds the crypter, the accessor on its indication index and
		/// a record buffer of its record size, which every later word lookup reuses.
		/// </summary>
		internal Table Dictionary {
			get { return dictionary; }
			set {
				dictionary = value;
				dictionaryCrypter = dictionary.CreateEncryption();
				dictionaryIndexAccessor = dictionary.CreateIndexAccessor(dictionary.IndicationIndex);
				dictionaryRecord = new Byte[dictionary.RecordSize];
			}
		} 



		public FulltextIndexDefinition FulltextIndexDef {
			get { return (FulltextIndexDefinition)Definition; }
		} 



		/// <summary>
		/// Walks every record of the table and adds the text of each indexed column. An
		/// intermediate commit follows each 1000th column of a record, and the final commit flushes
		/// the rest.
		/// </summary>
		internal void Rebuild(Table table) {
			Accessor acc = new Accessor(table, null, null);
			FulltextIndexDefinition def = (FulltextIndexDefinition)Definition;

			bool ok = acc.MoveFirst();
			while (ok) {
				// iterate through columns
				for (int i = 0; i < def.ColumnCount; ++i) {
					AddRecordText(acc.CurrentRecordNo, acc.Fields[def.GetColumnIndex(i)].GetString(false));
					ApplyRecords();
					if ((i + 1) % 1000 == 0)
						Index.CommitChanges();
				}
				ok = acc.MoveNext();
			}
			this.Index.CommitChanges();
		}



		internal void ClearWordBuffer() {
		}



		internal void AddRecordText(int recNo, string text) {
			ProcessRecordText(recNo, text, 1);
		} 



		internal void RemoveRecordText(int recNo, string text) {
			ProcessRecordText(recNo, text, -1);
		} 



		/// <summary>
		/// frequencyDelta is +1 when adding text and -1 when removing it. When a word is unknown
		/// and AutoUpdate is off, its id stays 0 and the word is skipped.
		/// </summary>
		private void ProcessRecordText(int recNo, string text, short frequencyDelta) {
			textParser.Text = text;
			while (textParser.GetNextWord()) {
				// Lookup word id
				string word = textParser.Word;
				int wordId;
				if (!TryLookupWordId(word, out wordId)) {
					if (FulltextIndexDef.AutoUpdate) {
						// add word to dictionary
						InsertDictionary(recNo, word, out wordId);

						// Caching the new id means later occurrences of the word in the same text
						// skip the dictionary index.
						dictionaryCache.Add(word, wordId);
					}
					else wordId = 0;
				}

				if (wordId > 0) {
					// update the word's frequency for this record
					ModifyFrequency(recNo, wordId, frequencyDelta);
				}
			}
		} 



		/// <summary>
		/// The search key carries frequency 0. The comparison ignores frequency, so the stored
		/// entry is found whatever its count. For example, a stored count of 2 with delta -1 is
		/// replaced by 1, and a count of 1 with delta -1 is deleted. A missing entry with a
		/// negative delta changes nothing.
		/// </summary>
		private void UpdateIndexTree(int recNo, int wordId, short frequencyDelta) {
			// Get the recNo -> wordID frequency
			ToIndexTreeValue(recNo, wordId, 0, valueBufA);
			bool exists = Tree.FindValueExact(valueBufA, valueBufB);

			if (exists) {
				// Increment / decrement frequency
				Int16 frequency = Buffers.GetInt16(valueBufB, 8);
				frequency += frequencyDelta;

				if (frequency > 0) {
					// store the new frequency
					ToIndexTreeValue(recNo, wordId, frequency, valueBufB);
					Tree.ReplaceValue(valueBufA, valueBufB);
				}
				else { // otherwise delete
					Tree.DeleteValue(valueBufA);
				}
			}
			else {
				if (frequencyDelta > 0) {
					ToIndexTreeValue(recNo, wordId, frequencyDelta, valueBufB);
					Tree.InsertValue(valueBufB);
				}
			}
		} // UpdateIndexTree 



		private void ModifyFrequency(int recNo, int wordId, short frequencyDelta) {
			UpdateIndexTree(recNo, wordId, frequencyDelta);
		} 



		internal void ApplyRecords() {
		} 



		/// <summary>
		/// On a cache miss, TryGetValue leaves wordId at 0, so a word found nowhere reports 0. On a
		/// dictionary hit, the word id is the dictionary record's record-id column, and it is
		/// cached for later calls.
		/// </summary>
		private bool TryLookupWordId(string word, out int wordId) {
			bool found = false;

			// First, try to find the word inside the buffer
			if (dictionaryCache.TryGetValue(word, out wordId))
				found = true;
			else {
				StringColumnDefinition def = (StringColumnDefinition)dictionary.ColumnDefinitions[0];

				// Puts the word into column 0 of the scratch record so that CalcIndexValue can
				// build the same key the dictionary index stores.
				Table.SetRecordValue(dictionaryRecord, dictionary.ColumnDefinitions[0], word);
				dictionary.CalcIndexValue(dictionaryRecord, 0, dictionaryIndexAccessor.Index.Definition, dictionaryIndexAccessor.WorkBuffer1);
				// A result above 0 is the dictionary record number holding the word.
				int recNo = dictionaryIndexAccessor.Tree.FindKeyExact4(dictionaryIndexAccessor.WorkBuffer1, dictionaryIndexAccessor.WorkBuffer2);
				if (recNo > 0) {
					dictionary.ReadRecord(recNo, dictionaryRecord, dictionaryCrypter);
					wordId = Buffers.GetInt32(dictionaryRecord, dictionary.RecordIdColDef.BufferPos);
					dictionaryCache.Add(word, wordId);
					found = true;
				}
			}
			return found;
		} 



		/// <summary>
		/// The word id is not chosen here. AppendRecord fills the record-id column, and it is read
		/// back from the same buffer afterwards.
		/// </summary>
		private void InsertDictionary(int recNo, string word, out int wordId) {
			dictionary.NewRecord(dictionaryRecord, null, true);
			Table.SetRecordValue(dictionaryRecord, dictionary.ColumnDefinitions[0], word);
			Table.SetRecordValue(dictionaryRecord, dictionary.ColumnDefinitions[1], 100L);
			dictionary.AppendRecord(dictionaryRecord, null);

			// retrieve the word id which has been automatically generated while inserting the record
			wordId = Buffers.GetInt32(dictionaryRecord, dictionary.RecordIdColDef.BufferPos);
		}



		/// <summary>
		/// Returns 0 when the word is neither cached nor in the dictionary.
		/// </summary>
		internal int FindWord(string pattern) {
			int result = 0;
			TryLookupWordId(pattern, out result);
			return result;
		}



		/// <summary>
		/// With recNo 0, FindValue seeks the first entry for the word. Otherwise FindNextValue
		/// steps past (recNo, wordId). For example, if word 7 occurs in records 3 and 9, passing 0
		/// yields 3, passing 3 yields 9, and passing 9 lands on another word id or nothing, so the
		/// call returns false.
		/// </summary>
		internal bool FindNext(int wordId, ref int recNo) {
			bool result = false;

			// create value for seeking in the index structure.
			ToIndexTreeValue(recNo, wordId, 0, valueBufA);

			// find 
			if (recNo > 0) {
				result = Tree.FindNextValue(valueBufA, valueBufB);
			}
			else {
				result = Tree.FindValue(valueBufA, valueBufB);
			}

			if (result) {
				// check if still valid
				int currentWordId;
				currentWordId = Buffers.GetInt32(valueBufB, 4);
				if (currentWordId == wordId)
					// seek for following recNos
					recNo = Buffers.GetInt32(valueBufB, 0);
				else
					// until end of array
					result = false;
			}
			return result;
		}




		/// <summary>
		/// Returns 0 when either the word or its entry for this record is absent.
		/// </summary>
		internal Int16 GetFrequency(string word, int recNo) {
			// default result = 0
			Int16 result = 0;

			// look up wordId
			int wordId;
			if (TryLookupWordId(word, out wordId)) {
				ToIndexTreeValue(recNo, wordId, 0, valueBufA);
				if (Tree.FindValueExact(valueBufA, valueBufB)) {
					result = Buffers.GetInt16(valueBufB, 8);
				}
			}
			return result;
		}




		/// <summary>
		/// Fills given RecNo list (int) with all recNo entries in context to the given word. 
		/// </summary>
		internal void GetRecords(string word, List<int> recNos, List<Int16> frequencies) {
			// Lookup word id
			int wordId;
			// Results are appended in tree order, and the lists are not cleared first.
			if (TryLookupWordId(word, out wordId)) {
				// set value for seeking to wordId
				Buffers.SetInt32(valueBufA, 0, 0); // set recNo 0 to find first entry for this wordId
				Buffers.SetInt32(valueBufA, 4, wordId);

				if (Tree.FindValue(valueBufA, valueBufB)) {
					// iterate through list 
					Int32 curRecNo;
					Int32 curWordId;
					Int16 curFrequency;
					curRecNo = Buffers.GetInt32(valueBufB, 0);
					curWordId = Buffers.GetInt32(valueBufB, 4);
					curFrequency = Buffers.GetInt16(valueBufB, 8);
					recNos.Add(curRecNo);
					frequencies.Add(curFrequency);
					// Copying the found value into the seek buffer makes the next FindNextValue
					// continue after it.
					valueBufB.CopyTo(valueBufA, 0);
					while (Tree.FindNextValue(valueBufA, valueBufB)) {
						curRecNo = Buffers.GetInt32(valueBufB, 0);
						curWordId = Buffers.GetInt32(valueBufB, 4);
						curFrequency = Buffers.GetInt16(valueBufB, 8);
						if (curWordId != wordId) break; //array end encountered
						recNos.Add(curRecNo);
						frequencies.Add(curFrequency);
						valueBufB.CopyTo(valueBufA, 0);
					} // while
				}
			}
		} // GetRecords 


		/// <summary>
		/// Appends given record number to those records matching the given search pattern.
		/// </summary>
		internal void FindPattern(string pattern, ref RowSet result) {
			// determine the upper boundary for finding index entries (the greatest string)
			string upperBoundary;
			// The prefix before the first wildcard bounds the scan. For example, "ab*c" scans
			// dictionary keys from "ab" up to "ab" followed by the domain's maximum string.
			int posJoker = pattern.IndexOfAny(jokers);
			if (posJoker < 0)
				upperBoundary = pattern;
			else
				upperBoundary = pattern.Substring(0, posJoker);

			// retrieve column 0 (word)
			int colIdx = ((IndexVector)dictionaryIndexAccessor.Index.Definition).GetColumnIndex(0);
			int maxLength = ((StringColumnDefinition)dictionary.ColumnDefinitions[colIdx]).MaxLength;

			// prepare value for search -> wordId + string(word)
			byte[] keyBuf = dictionaryIndexAccessor.WorkBuffer1;
			byte[] foundKeyBuf = dictionaryIndexAccessor.WorkBuffer2;
			// Dictionary index keys start with a 4-byte record number. Zero sorts the seek before
			// every entry with the same string.
			Buffers.SetInt32(keyBuf, 0, 0);
			if (dictionary.ColumnDefinitions[colIdx].ColumnType == TurboDBType.WideString)
				Buffers.SetWPUTF16String(keyBuf, 4, upperBoundary, maxLength);
			else
				Buffers.SetBPAnsiString(keyBuf, 4, upperBoundary, maxLength);

			// make value for upper boundary
			byte[] boundaryBuf = new byte[dictionaryIndexAccessor.ValueSize];
			Buffers.SetInt32(boundaryBuf, 0, 0);
			// The prefix is only as long as the pattern when there is no wildcard, so the scan
			// then stops at the exact word.
			string boundaryString = (upperBoundary.Length >= pattern.Length)
				? upperBoundary
				: upperBoundary + Domain.Domains.GetStringDomain(TurboDBType.String, maxLength, false).MaximumString;
			if (dictionary.ColumnDefinitions[colIdx].ColumnType == TurboDBType.WideString)
				Buffers.SetWPUTF16String(boundaryBuf, 4, boundaryString, maxLength);
			else
				Buffers.SetBPAnsiString(boundaryBuf, 4, boundaryString, maxLength);

			// search for boundaries in index
			bool ok = dictionaryIndexAccessor.Tree.FindValue(keyBuf, foundKeyBuf);
			// Each dictionary entry in range is tested against the full pattern, because the range
			// check alone only proves a shared prefix.
			while (ok && dictionary.CompareIndexKeys(foundKeyBuf, 0, boundaryBuf, 0, dictionary.IndicationIndex.Definition) <= 0) {

				// Textstring holen
				string str;
				if (dictionary.ColumnDefinitions[colIdx].ColumnType == TurboDBType.WideString)
					str = Buffers.GetWPUTF16String(foundKeyBuf, 4);
				else
					str = Buffers.GetBPAnsiString(foundKeyBuf, 4);


				if (StringExtensions.Matches(pattern, 0, str, 0, '*', '?', '\0', true)) {
					// The first four key bytes give the dictionary record number, which is read to
					// reach the word id.
					int curRecNo = Buffers.GetInt32(foundKeyBuf, 0);

					// load record 
					dictionary.ReadRecord(curRecNo, dictionaryRecord, dictionaryCrypter);
					int wordId = Buffers.GetInt32(dictionaryRecord, dictionary.RecordIdColDef.BufferPos);

					// Records gefunden
					Buffers.SetInt32(valueBufA, 0, 0);		// recNo
					Buffers.SetInt32(valueBufA, 4, wordId); // wordId
					Buffers.SetInt16(valueBufA, 8, 0);		// frequency 

					// valueBufA serves as both the seek value and the result, so each step
					// continues from the entry just found. The loop ends when the word id changes.
					for (bool okInner = Tree.FindValue(valueBufA, valueBufA);
						okInner && Buffers.GetInt32(valueBufA, 4) == wordId;
						okInner = Tree.FindNextValue(valueBufA, valueBufA)) {

						int rn = Buffers.GetInt32(valueBufA, 0);	// recNo
						// Only record numbers from 1 to result.Length are added to the row set.
						if (rn >= 1 && rn <= result.Length)
							result.Add(rn);
					}
				}

				// Buffer tauschen
				byte[] tmp = keyBuf;
				keyBuf = foundKeyBuf;
				foundKeyBuf = tmp;

				ok = dictionaryIndexAccessor.Tree.FindNextValue(keyBuf, foundKeyBuf);
			}

		} // FindPattern


		/// <summary>
		/// Writes the 10-byte tree value layout shared by every seek and insert in this class.
		/// </summary>
		private void ToIndexTreeValue(int recNo, int wordId, Int16 frequency, Byte[] value) {
			Buffers.SetInt32(value, 0, recNo);
			Buffers.SetInt32(value, 4, wordId);
			Buffers.SetInt16(value, 8, frequency);
		} // ToIndexTreeValue


		internal string ReportStatistics() {
			return "";
		} // ReportStatistics




		#region Debug Functions

		internal void DebugOutWordBuffer(string fileName) {
		} // DebugOutWordBuffer 



		internal void DebugOutObjectStatistics(string fileName) {
		} // DebugOutObjectStatistics




		/// <summary>
		/// Dumps every tree entry in tree order, one line per entry.
		/// </summary>
		internal void DebugOutIndexTree(string fileName) {
			System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName);

			byte[] value = new byte[12];
			byte[] nextValue = new byte[12];

			if (Tree.FindFirstValue(value)) {
				int recNo = Buffers.GetInt32(value, 0);
				int wordID = Buffers.GetInt32(value, 4);
				short frequency = Buffers.GetInt16(value, 8);
				sw.WriteLine("WordID: " + wordID + "\tRecNo: " + recNo + "\tFrequency: " + frequency);
				while (Tree.FindNextValue(value, nextValue)) {
					recNo = Buffers.GetInt32(nextValue, 0);
					wordID = Buffers.GetInt32(nextValue, 4);
					frequency = Buffers.GetInt16(nextValue, 8);
					sw.WriteLine("WordID: " + wordID + "\tRecNo: " + recNo + "\tFrequency: " + frequency);
					nextValue.CopyTo(value, 0);
				} // while
			}
			sw.Close();
		}

		#endregion




		#region IDictionaryCollator members

		/// <summary>
		/// Only the accessor created by the Dictionary setter is disposed here. The dictionary
		/// table itself is not.
		/// </summary>
		public override void Dispose() {
			if (dictionaryIndexAccessor != null) {
				dictionaryIndexAccessor.Dispose();
				dictionaryIndexAccessor = null;
			}
			dictionaryRecord = null;

			base.Dispose();
		}


		/// <summary>
		/// A=value1 B=value2
		/// </summary>
		/// <param name="value1">A - upper byte array containing RecNo, WordID, Frequency</param>
		/// <param name="value2">B - lower byte array containing RecNo, WordID, Frequency</param> 
		internal int CompareFulltextIndexValues(byte[] value1, int offset1, byte[] value2, int offset2, object param) {
			// Orders entries numerically by word id, then by the four record-number bytes compared
			// byte by byte. Frequency is ignored, so a seek with frequency 0 matches a stored
			// entry of any count, and one word's entries sit together.
			int value = 0;

			int wordID1 = Buffers.GetInt32(value1, offset1 + 4);
			int wordID2 = Buffers.GetInt32(value2, offset2 + 4);
			if (wordID1 < wordID2) {
				value = -1;
			}
			else if (wordID1 > wordID2) {
				value = +1;
			}
			else {
				value = 0;
			}

			// otherwise compare RecNos
			if (value == 0) {
				value = Buffers.CompareBytes(value1, offset1, value2, offset2, 4);
			}
			return value;

		} // CompareFulltextIndexValues

		#endregion


		public const string FulltextIndexExt = ".ift";

		private Table dictionary;
		private Encryption dictionaryCrypter;
		private IndexAccessor dictionaryIndexAccessor;
		private byte[] dictionaryRecord;
		/// <summary>
		/// Wildcard characters that end the literal prefix in FindPattern.
		/// </summary>
		private char[] jokers = new char[] { '?', '*' };
		/// <summary>
		/// Maps each word to its id, filled on dictionary hits and inserts.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, int> dictionaryCache = new System.Collections.Generic.Dictionary<string, int>();
		private TextParser textParser = new TextParser();
		/// <summary>
		/// Scratch tree values of which only the first 10 bytes are used. They are shared by all
		/// seeks, so their contents do not survive between calls.
		/// </summary>
		private byte[] valueBufA = new byte[12];
		private byte[] valueBufB = new byte[12];

	} // class FulltextIndex
	#endregion

}
