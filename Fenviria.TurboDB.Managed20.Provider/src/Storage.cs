/*
 * Describes one storage inside a tablespace: its first tile, its slot in the root directory and
 * its page size, which starts as the tablespace tile size. Page numbers are translated into a tile
 * index and an offset inside that tile. ReadData and WriteData use that mapping to copy byte
 * ranges page by page through tiles found in the tablespace. Commit, discard, invalidate, resize
 * and rename are handed to the Tablespace along with this storage or its dirIndex.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class Storage
	{
		internal Storage(Tablespace tablespace, int firstTileNo, int dirIndex,
            Fenviria.Utilities.Encryption encryption, bool inMemory)
        {
			this.tablespace = tablespace;
			this.firstTileNo = firstTileNo;
			this.dirIndex = dirIndex;
			this.encryption = encryption;
            this.inMemory = inMemory;
			this.pageSize = tablespace.TileSize;
		}

		internal void Dispose()
		{
		}

		#region Static Methods

		internal static int MinPageSize
		{
			get { return 256; }
		}

		internal static int MaxPageSize
		{
			get { return 262144; }
		}

		/// <summary>
		///  determines if a page size is valid
		/// </summary>
		internal static bool IsValidPageSize(int pageSize)
		{
            // Doubles p from 256 up to 262144 and accepts only an exact hit. For example, 768 is
            // inside the range but is skipped between 512 and 1024, so it returns false.
            bool valid = false;
			if (pageSize >= Storage.MinPageSize && pageSize <= Storage.MaxPageSize)
            {
				int p = Storage.MinPageSize;
				while (p <= Storage.MaxPageSize)
                {
					if (pageSize == p)
                    {
						valid = true;
						break;
					}
					p *= 2;
				}
			}
			return valid;
		}

		#endregion

		#region Methods

		internal void SetLastTileNo(int lastTileNo)
		{
			this.lastTileNo = lastTileNo;
		}

		/// <summary>
		/// The tablespace receives the tile multiple for the current page size along with the new
		/// size.
		/// </summary>
		internal void SetStorageSize(long size)
		{
            tablespace.SetStorageSize(this, dirIndex, size, tablespace.TileMulti(pageSize));
		}

		internal void CommitChanges()
		{
			Tablespace.CommitChanges(this, firstTileNo, dirIndex);
		}

		internal void DiscardChanges()
		{
			Tablespace.DiscardChanges(this);
		}

		internal void Invalidate()
		{
			Tablespace.InvalidateStorage(this);
		}

		#endregion

		#region Read and Write Methods

		/// <summary>
		/// Fills data from index 0 and looks tiles up without locking them. Example with PageSize
		/// 512, index 700 and count 400: page 1 at in-page offset 188 clips cnt to 324, then index
		/// 1024 reads page 2 from offset 0 for the remaining 76.
		/// </summary>
		internal void ReadData(long index, int count, byte[] data)
		{
			int p = 0;
			while (p < count)
            {
				int tileNo = CalcTileIdxForPageNo((int)(index/PageSize));
				Tile tile = Tablespace.FindTile(this, tileNo, Tablespace.TileMulti(PageSize), false);
				int tileOffset = CalcTileOffsetForPageNo((int)(index/PageSize)) + (int)(index%PageSize);

				int cnt = count - p;
				if ((int)(index%PageSize)+cnt > PageSize)
					cnt = PageSize - (int)(index%PageSize);
				
                tile.Data.GetBytes(tileOffset, data, p, cnt);

				p += cnt;
				index += cnt;
			}
		}

		/// <summary>
		/// allowAppend is passed to FindTile; a missing tile throws, and each tile written to is
		/// flagged modified.
		/// </summary>
		internal void WriteData(long index, int count, byte[] data, bool allowAppend)
		{
			int p = 0;
			while (p < count)
            {
				int tileNo = CalcTileIdxForPageNo((int)(index/PageSize));
				Tile tile = Tablespace.FindTile(this, tileNo, Tablespace.TileMulti(PageSize), allowAppend);
				if (tile == null)
					throw new TurboDBStorageException(
                        "Storage is corrupt: Requested tile does not exist.", null);

				int tileOffset = CalcTileOffsetForPageNo((int)(index/PageSize))+(int)(index%PageSize);

				int cnt = count - p;
				if ((int)(index%PageSize)+cnt > PageSize)
					cnt = PageSize - (int)(index%PageSize);

                tile.Data.SetBytes(tileOffset, data, p, cnt);

				tile.Modified = true;
				p += cnt;
				index += cnt;
			}
		}
        
		internal long CalcSize()
		{
			long size;
            // A negative dirIndex takes the tablespace's root directory size; any other value
            // reads the size stored in its root directory entry.
            if (dirIndex < 0)
                size = tablespace.RootDirSize;
            else 
            {
                DirectoryEntry entry;
                tablespace.RootDirectory.GetEntry(dirIndex, out entry);
			    size = entry.size;
            }
			return size;
		}

		internal int CalcTileIdxForPageNo(int pageNo)
		{
            int tileIdx;
			// Tiles larger than pages hold several pages each: with TileSize 4096 and pageSize
			// 1024, page 5 maps to tile 5/4 = 1. Otherwise each page spans pageSize/TileSize
			// tiles: with pageSize 8192 over TileSize 4096, page 3 starts at tile 6.
			if (tablespace.TileSize > pageSize)
				tileIdx = pageNo/(tablespace.TileSize/pageSize);
			else 
				tileIdx = pageNo*(pageSize/tablespace.TileSize);
			return tileIdx;
		}

		internal int CalcTileOffsetForPageNo(int pageNo)
		{
            int tileOffset;
			// With four 1024-byte pages per tile, page 5 sits at (5%4)*1024 = 1024; a page at
			// least as large as a tile always starts at offset 0.
			if (tablespace.TileSize > pageSize)
				tileOffset = (pageNo%(tablespace.TileSize/pageSize))*pageSize;
			else 
				tileOffset = 0;
			return tileOffset;
		}
        #endregion

        #region Rename, Resize, Delete

        internal void Rename(string newName, bool overwrite)
        {
            this.tablespace.RenameStorage(dirIndex, newName, overwrite);
        }

        #endregion

        #region Asserts
        private void CheckTablespaceOpen()
        {
            tablespace.CheckOpen();
        }

        #endregion

        #region Properties

		internal bool InMemory
		{
			get { return inMemory; }
		}
		
		internal Fenviria.Utilities.Encryption Encryption
		{
			get { return encryption; }
		}

		internal int FirstTileNo
		{
			get { return firstTileNo; }
		}

		internal int LastTileNo
		{
			get { return lastTileNo; }
		}

		internal Tablespace Tablespace
		{
			get { return tablespace; }
		}

		internal int PageSize
		{
			get { return pageSize; }
			set
            {
				// A size that is not a power of two in range throws. On a real change the storage
				// is invalidated in the tablespace before pageSize takes the new value; setting
				// the current size again does nothing.
				if (!IsValidPageSize(value))
					throw new ArgumentOutOfRangeException("PageSize", 
                        "PageSize must satisfy condition p e {256, 512, 1024...65768}");
				if (value != pageSize)
                {
					short multiOld = Tablespace.TileMulti(pageSize);
					Tile tile = Tablespace.FindTile(this, 0, multiOld, false);
					Invalidate();
					pageSize = value;
				}
			}
		}

		#endregion

        #region Fields
        Tablespace tablespace;

		// PageSize in bytes: a power of two from 256 to 262144
		int pageSize;

		int dirIndex;
        Fenviria.Utilities.Encryption encryption;
        bool inMemory;

		int firstTileNo;
		/// <summary>
		/// Stays -1 until SetLastTileNo is called.
		/// </summary>
		int lastTileNo = -1;
        #endregion
    }
}
