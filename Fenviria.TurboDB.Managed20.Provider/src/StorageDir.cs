/*
 * Treats a storage as an array of fixed 109-byte directory entries, each read or written whole
 * through a private PageSite and one reused entry buffer. An entry holds an 80-byte
 * zero-terminated name, a flags byte whose bit 0 marks a directory, an 8-byte size, creation and
 * modification dates as day counts from baseTime, and the first tile number at offset 105.
 * DeleteEntry empties the name of a slot. AddEntry writes into the first slot found by Find("")
 * and appends when none is found. FindRegEx scans entries in order for a case-insensitive match of
 * the whole name.
 */
using System;
using System.Text.RegularExpressions;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class StorageDir : Storage
	{
		internal StorageDir(Tablespace tablespace, int firstTileNo, int dirIndex,
            Fenviria.Utilities.Encryption encryption, bool inMemory) 
            : base(tablespace, firstTileNo, dirIndex, encryption, inMemory)
        {
            entryBuffer = new byte[dirEntrySize];
            PageSize = tablespace.TileSize;
            pageSite = new PageSite(this);
		}

        #region Find, GetTileNo

		internal int FindRegEx(string pattern, int startDirIndex)
        {
            int index = -1;
            Regex regEx = new Regex(pattern, RegexOptions.IgnoreCase);
            long stgSize = CalcSize();

			DirectoryEntry entry;
            // i holds the index before the first slot to check, so the search begins after
            // startDirIndex, or at 0 when that is negative.
            int i = (startDirIndex >= 0) ? startDirIndex : -1;
			// The test checks that entry i+1, about to be read, lies wholly inside the storage.
			// With size 218 (two entries) and start -1, entries 0 and 1 are read and the loop
			// stops.
			while ((i+2)*dirEntrySize <= stgSize)
            {
                ++i;
				GetEntry(i, out entry);
                bool found;
                // An empty pattern matches only empty names. Any other pattern must match from
                // position 0 across the whole name, so a match on just a prefix does not count.
                if (regEx.ToString() == "")
                    found = entry.name == "";
                else
                {
                    Match match = regEx.Match(entry.name);
                    found = match.Success && match.Index == 0 && match.Length == entry.name.Length;
                }
                if (found)
                {
                    index = i;
                    break;
                }
            }
            return index;
		}

		internal int Find(string name)
		{
			return this.FindRegEx(name.GetRegExForFilePattern(), -1);
        }

		/// <summary>
		/// Reads the full entry into the shared buffer and returns the int at offset 105.
		/// </summary>
		internal int GetTileNo(int entryNo)
		{
			pageSite.Read(entryNo*dirEntrySize, entryBuffer, 0, dirEntrySize);
			return entryBuffer.GetInt32(105);
		}
		
		#endregion
		
		#region Directory entry methods

		internal int EntryCount
		{
			// Integer division ignores a partial entry at the end.
			get { return (int)(CalcSize() / dirEntrySize); }
		}

		internal int AddEntry(string name, StorageType type, int firstTileNo)
		{
			int freeIdx = Find("");
			// With no free slot, the index equals the number of whole entries, so the entry is
			// written just past the end and PageSite.Write may create the tile. The new entry has
			// size 0 and both dates set to now.
			if (freeIdx == -1)
				freeIdx = (int)(CalcSize() / dirEntrySize);
			SetEntry(freeIdx, new DirectoryEntry(name, type, 0, DateTime.Now, firstTileNo));
			return freeIdx;
		}

		internal void DeleteEntry(int dirIndex)
		{
			// Flags, size and dates are kept. The name is cleared, which lets FindRegEx with an
			// empty pattern find the slot, and firstTileNo is set to int.MinValue.
			DirectoryEntry entry = new TurboDBManaged.DirectoryEntry(0);
			GetEntry(dirIndex, out entry);
			entry.name = "";
			entry.firstTileNo = int.MinValue;
			SetEntry(dirIndex, entry);
		}

		/// <summary>
		/// Uses the same layout as SetEntry but fills a caller's buffer. Each name character is
		/// stored as its low byte, names of 80 or more characters are cut to 79 plus a terminator,
		/// and both dates are written as zero.
		/// </summary>
		internal static void EncodeEntry(string name, StorageType type, int firstTileNo, long size, byte[] entry)
		{
			int p;
			for (p = 0; (p < name.Length) && (p < 80); p++)
			  entry[p] = (byte)name[p];
			if (name.Length >= 80)
				entry[79] = 0;
			else entry[name.Length] = 0;
			byte flags = 0;
			if (type == TurboDBManaged.StorageType.Directory)
				flags += 1;
			entry[80] = flags;

            // ->size
			Array.Copy(BitConverter.GetBytes(size), 0, entry, 81, 8);

            // ->creationDate, modificationDate
			double t = 0;
			Array.Copy(BitConverter.GetBytes(t), 0, entry, 89, 8);
			Array.Copy(BitConverter.GetBytes(t), 0, entry, 97, 8);
			
            // ->firstTileNo
            Array.Copy(BitConverter.GetBytes(firstTileNo), 0, entry, 105, 4);
		}

		/// <summary>
		/// Retrieve a directory entry to the caller. Support structure
        /// SizeOf(DirectoryEntry) must be 109 bytes 
		/// </summary>
		internal void GetEntry(int entryNo, out DirectoryEntry entry)
		{
			pageSite.Read(entryNo*dirEntrySize, entryBuffer, 0, dirEntrySize);
			int index = 0;
			entry.name = entryBuffer.GetSZString(index);
            index += 80;

			// The name field spans 80 bytes, so the flags byte is read at offset 80 and the size
			// that follows starts at 81.
			entry.flags = entryBuffer.GetByte(0, ref index);
			
            entry.size = entryBuffer.GetInt64(index);
            index += 8;
			
            double t = entryBuffer.GetDouble(index);
            index += 8;
			// Day counts that are negative or not below 1000000, including NaN, yield baseTime.
			if ((t >= 0.0) && (t < 1000000.0))
				entry.creationDate = baseTime.AddDays(t);
			else entry.creationDate = baseTime;

			t = entryBuffer.GetDouble(index);
            index += 8;
			if ((t >= 0.0) && (t < 1000000.0))
				entry.modificationDate = baseTime.AddDays(t);
			else 
				entry.modificationDate = baseTime;

			entry.firstTileNo = entryBuffer.GetInt32(105);
		}

		internal void SetEntry(int entryNo, DirectoryEntry entry)
		{
			// Fields go to the same offsets GetEntry reads, and dates are stored as fractional
			// days since baseTime.
			entryBuffer.SetSZString(0, entry.name, 79);
			entryBuffer.SetByte(80, entry.flags);
			entryBuffer.SetInt64(81, entry.size);
			entryBuffer.SetDouble(89, (entry.creationDate-baseTime).TotalDays);
			entryBuffer.SetDouble(97, (entry.modificationDate-baseTime).TotalDays);
			entryBuffer.SetInt32(105, entry.firstTileNo);
			pageSite.Write(entryNo * dirEntrySize, entryBuffer, 0, dirEntrySize);
		}

		internal void UpdateEntry(int entryNo, int firstTileNo, long size)
		{
			// Read-modify-write, so name, flags and creation date are kept.
			DirectoryEntry entry;
			GetEntry(entryNo, out entry);
			entry.firstTileNo = firstTileNo;
			entry.size = size;
            entry.modificationDate = DateTime.Now;
			SetEntry(entryNo, entry);
		}

		#endregion
        
        #region Fields
        /// <summary>
        /// 80 name bytes + 1 flags + 8 size + 8 + 8 dates + 4 first tile number = 109.
        /// </summary>
        internal const int dirEntrySize = 109;

        PageSite pageSite;
        byte[] entryBuffer;
        /// <summary>
        /// Zero point for the stored day counts in both date fields.
        /// </summary>
        readonly DateTime baseTime = new DateTime(1899, 12, 30);
        #endregion
	}

	/// <summary>
	/// In-memory form of one directory entry; StorageType looks only at bit 0 of flags.
	/// </summary>
	internal struct DirectoryEntry
	{
		/// <summary>
		/// The argument is unused; all fields get empty defaults, with firstTileNo -1.
		/// </summary>
		internal DirectoryEntry(int dummy)
		{
			name = ""; 
			flags = 0; 
			size = 0; 
			creationDate = DateTime.MinValue;
			modificationDate = DateTime.MinValue;
			firstTileNo = -1;
		}
		internal DirectoryEntry(string name, StorageType type, long size, DateTime time, int firstTileNo)
		{
			this.name = name;
			flags = (type == StorageType.Directory)? (byte)1:(byte)0;
			this.size = size;
			this.creationDate = time;
			this.modificationDate = time;
			this.firstTileNo = firstTileNo;
		}
		internal StorageType StorageType
		{
			get 
			{
				if ((flags & 1) == 0)
					return StorageType.Normal;
				else return StorageType.Directory;
			}
		}

		internal string name;
		internal byte flags;
		internal long size;
		internal DateTime creationDate;
		internal DateTime modificationDate;
		internal int firstTileNo;
	}
}
