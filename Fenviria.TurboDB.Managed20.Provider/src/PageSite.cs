/*
 * Gives callers typed access to one page of a storage by holding the single tile that contains it.
 * LoadPage and InitPage choose the page. EnsurePageLoaded maps the page number to a tile index and
 * an offset inside that tile, replaces the held tile only when the index differs, and locks the
 * new tile through the tablespace. Each Get and Set adds tileOffset to the caller's page-relative
 * index, and each Set flags the tile as modified. Read and Write take a byte position in the
 * storage instead and walk it page by page. The tile stays locked until UnloadPage, Dispose or a
 * switch to another tile.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Site for keeping an accessed and locked page. Provides
	/// access methods for all data types. No direct memory access possible.
	/// </summary>
	internal class PageSite : IDisposable
	{
		/// <summary>
		/// No tile is held until a page is loaded; the storage supplies the page size and the
		/// page-to-tile mapping.
		/// </summary>
		public PageSite(Storage storage)
		{
			this.storage = storage;
		}

        /// <summary>Release resources before freed by garbage collector.</summary>
        public void Dispose()
        {
            // Unlocks the held tile before the storage reference is dropped.
            UnloadPage();
            storage = null;
        }

		/// <summary>
		/// Returns a new site over the same storage with no page loaded, so that two pages can be
		/// held at once, as CopyBytes needs for its source and target.
		/// </summary>
		internal PageSite CreateSibling()
		{
			PageSite ps = new Fenviria.TurboDBManaged.PageSite(storage);
			return ps;
		}
		
		#region Write and Read, Allocate and Release
		/// <summary>
		/// Creation is not allowed here, so a page whose tile is not found makes EnsurePageLoaded
		/// throw TurboDBStorageException.
		/// </summary>
		internal void LoadPage(int pageNo)
		{
			EnsurePageLoaded(pageNo, false);
			this.pageNo = pageNo;
		}
		
		internal void LoadPage(int pageNo, bool allowNew)
		{
			EnsurePageLoaded(pageNo, allowNew);
			this.pageNo = pageNo;
		}
		
		internal void UnloadPage()
		{
			ReleaseTile();
		}
		
		/// <summary>
		/// Same as LoadPage but passes allowCreate true to the tablespace lookup.
		/// </summary>
		internal void InitPage(int pageNo)
		{
			EnsurePageLoaded(pageNo, true);
			this.pageNo = pageNo;
		}
		#endregion
		
		#region Get and Set methods
		internal byte GetByte(int index)
		{
			return tile.Data.GetByte(tileOffset+index);
		}
		/// <summary>
		/// The ref overloads pass tileOffset and the caller's page-relative cursor separately to
		/// the byte-array helper, which works on the cursor itself, so consecutive fields can be
		/// read in sequence.
		/// </summary>
		internal byte GetByte(ref int index)
		{
			return tile.Data.GetByte(tileOffset, ref index);
		}
		internal bool GetByteBool(ref int index)
		{
			// Any non-zero byte reads as true.
			return (tile.Data.GetByte(tileOffset, ref index) == 0) ? false : true;
		}
		/// <summary>
		/// Returns the number of bytes written (1 here, 2 for SetInt16) so callers can add it to a
		/// position.
		/// </summary>
		internal int SetByte(int index, byte value)
		{
			tile.Data.SetByte(tileOffset+index, value);
			tile.Modified = true;
			return 1;
		}
		internal void SetByte(ref int index, byte value)
		{
			tile.Data.SetByte(tileOffset, ref index, value);
			tile.Modified = true;
		}
		internal char GetChar8(int index)
		{
			return tile.Data.GetChar8(tileOffset+index);
		}
		internal void SetChar8(int index, char value)
		{
			tile.Data.SetChar8(tileOffset+index, value);
			tile.Modified = true;
		}
		internal Int16 GetInt16(int index)
		{
			return tile.Data.GetInt16(tileOffset+index);
		}
		internal Int16 GetInt16(ref int index)
		{
			return tile.Data.GetInt16(tileOffset, ref index);
		}
		internal int SetInt16(int index, Int16 value)
		{
			tile.Data.SetInt16(tileOffset+index, value);
			tile.Modified = true;
			return 2;
		}
		internal void SetInt16(ref int index, Int16 value)
		{
			tile.Data.SetInt16(tileOffset, ref index, value);
			tile.Modified = true;
		}
		internal Int32 GetInt32(int index)
		{
			return tile.Data.GetInt32(tileOffset+index);
		}
		internal Int32 GetInt32(ref int index)
		{
			return tile.Data.GetInt32(tileOffset, ref index);
		}
		internal void SetInt32(int index, Int32 value)
		{
			tile.Data.SetInt32(tileOffset+index, value);
			tile.Modified = true;
		}
		internal void SetInt32(ref int index, Int32 value)
		{
			tile.Data.SetInt32(tileOffset, ref index, value);
			tile.Modified = true;
		}
		internal Int64 GetInt64(int index)
		{
			return tile.Data.GetInt64(tileOffset+index);
		}
		internal void SetInt64(int index, Int64 value)
		{
			tile.Data.SetInt64(tileOffset+index, value);
			tile.Modified = true;
		}
		internal double GetDouble(int index)
		{
			return tile.Data.GetDouble(tileOffset+index);
		}
		internal void SetDouble(int index, double value)
		{
			tile.Data.SetDouble(tileOffset+index, value);
			tile.Modified = true;
		}
		internal void GetBytes(int index, byte[] data, int destinationIndex, int length)
		{
			tile.Data.GetBytes(tileOffset+index, data, destinationIndex, length);
		}
		internal void SetBytes(int index, byte[] data, int sourceIndex, int length)
		{
			tile.Data.SetBytes(tileOffset+index, data, sourceIndex, length);
			tile.Modified = true;
		}
		internal static void CopyBytes(PageSite fromPage, int fromIndex, PageSite toPage, int toIndex, int length)
		{
			// Copies between two loaded pages; the target tile is flagged as modified here.
			toPage.tile.Data.SetBytes(toPage.tileOffset+toIndex, fromPage.tile.Data, fromPage.tileOffset+fromIndex, length);
			toPage.tile.Modified = true;
		}
		internal void MoveBytes(int fromIndex, int toIndex, int length)
		{
			// Moves within the loaded page; the tile is flagged as modified here.
			tile.Data.MoveBytes(tileOffset+fromIndex, tileOffset+toIndex, length);
			tile.Modified = true;
		}
		internal string GetSZString(int index)
		{
			return tile.Data.GetSZString(tileOffset+index);
		}
		internal void SetSZString(int index, string str, int count)
		{
			tile.Data.SetSZString(tileOffset+index, str, count);
			tile.Modified = true;
		}
		internal string GetBPAnsiString(int index)
		{
			return tile.Data.GetBPAnsiString(tileOffset+index);
		}
		internal void SetBPAnsiString(int index, string str, int count)
		{
			tile.Data.SetBPAnsiString(tileOffset+index, str, count);
			tile.Modified = true;
		}
		internal string GetWPAnsiString(int index)
		{
			return tile.Data.GetWPAnsiString(tileOffset+index);
		}
		internal string GetWPAnsiString(ref int index)
		{
			return tile.Data.GetWPAnsiString(tileOffset, ref index);
		}
		internal int SetWPAnsiString(int index, string str, int count)
		{
			tile.Modified = true;
			return tile.Data.SetWPAnsiString(tileOffset+index, str, count);
		}
		internal void SetWPAnsiString(ref int index, string str, int count)
		{
			tile.Data.SetWPAnsiString(tileOffset, ref index, str, count);
			tile.Modified = true;
		}
		internal string GetWPUTF16String(int index)
		{
			return tile.Data.GetWPUTF16String(tileOffset+index);
		}
		internal string GetWPUTF16String(ref int index)
		{
			return tile.Data.GetWPUTF16String(tileOffset, ref index);
		}
		internal int SetWPUTF16String(int index, string str, int count)
		{
			// This write sets tile.Modified, so the page is marked for commit.
			tile.Modified = true;
			return tile.Data.SetWPUTF16String(tileOffset+index, str, count);
		}
		/// <summary>
		/// The whole string is written, with its length as the count.
		/// </summary>
		internal void SetWPUTF16String(ref int index, string str)
		{
			tile.Data.SetWPUTF16String(tileOffset, ref index, str, str.Length);
			tile.Modified = true;
		}
		#endregion
		
		#region Read and Write methods
		/// <summary>
		/// The local tileOffset is the offset inside the page; GetBytes adds the field tileOffset,
		/// the page's offset inside its tile. Example with PageSize 1024, position 1000 and count
		/// 100: the first pass reads page 0 from offset 1000 and clips cnt to 24, the second reads
		/// page 1 from offset 0 for the remaining 76. The pageNo field is not updated here, so
		/// PageNo keeps the value set by the last LoadPage or InitPage.
		/// </summary>
		internal void Read(long position, byte[] data, int destinationIndex, int count)
		{
			int p = 0;
			while (p < count)
			{
				EnsurePageLoaded((int)((position+p)/storage.PageSize), false);
				int tileOffset = (int)(position+p) % storage.PageSize;
				int cnt = count-p;
				if (tileOffset+cnt >= storage.PageSize) 
					cnt = storage.PageSize - tileOffset;
				GetBytes(tileOffset, data, destinationIndex+p, cnt);
				p += cnt;
			}
		}

		/// <summary>
		/// Mirrors Read but allows tiles to be created, and each chunk marks its tile modified
		/// through SetBytes.
		/// </summary>
		internal void Write(long position, byte[] data, int sourceIndex, int count)
		{
			int p = 0;
			while (p < count)
			{
				EnsurePageLoaded((int)((position+p)/storage.PageSize), true);
				int tileOffset = (int)(position+p) % storage.PageSize;
				int cnt = count-p;
				if (tileOffset+cnt >= storage.PageSize) 
					cnt = storage.PageSize - tileOffset;
				SetBytes(tileOffset, data, sourceIndex+p, cnt);
				p += cnt;
			}
		}
		#endregion
		
		#region Private Methods

		/// <summary>
		/// When the page lies in the tile already held, no lookup and no relock happen; otherwise
		/// the old tile is unlocked before the new one is taken. The lookup and Lock run under a
		/// lock on the storage, so sites over one storage do not interleave them, and a null lookup
		/// result throws instead of leaving tile null. tileOffset is recomputed on every call.
		/// </summary>
		void  EnsurePageLoaded(int pageNo, bool allowCreate)
		{
			int tileIdx = storage.CalcTileIdxForPageNo(pageNo);
			if (tile != null && tile.tileIdx != tileIdx)
				ReleaseTile();
			if (tile == null)
            {
                lock (storage)
                {
                    tile = storage.Tablespace.FindTile(storage, tileIdx, 
                        storage.Tablespace.TileMulti(storage.PageSize), allowCreate);
                    if (tile == null)
                        throw new TurboDBStorageException(
                            "Storage is corrupt: Requested tile does not exist.", null);
                    tile.Lock();
                }
			}
			tileOffset = storage.CalcTileOffsetForPageNo(pageNo);
		}
		
		#endregion
		
		#region Properties

		internal int PageNo { get { return pageNo; } }
		
		/// <summary>
		/// The whole tile array is returned, so callers must add TileOffset to address this page.
		/// </summary>
		internal byte[] Data { get { return tile.Data; } }
		
		internal int TileOffset { get { return tileOffset; } }

		#endregion

        internal void SetStorageSize(long size)
        {
            storage.SetStorageSize(size);
        }

        #region Find, Create, Release, Resize, Commit and Discard tiles.

        /// <summary>
        /// Does nothing when no tile is held, so UnloadPage and Dispose can be called repeatedly.
        /// </summary>
        void ReleaseTile()
        {
            if (tile != null)
            {
                tile.Unlock();
                tile = null;
            }
        }

        #endregion

		#region Fields
		Fenviria.TurboDBManaged.Storage storage;
		int pageNo;
		Tile tile;
        int tileOffset;
        #endregion
	}
}
