using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// This class represents a storage (stream) inside a tablespace. Reads and writes to
	/// the stream work like a regular random access file, where the stream grows as required.
	/// The storage content can be discarded by calling the Invalidate method. This is handy
	/// for temporary data such as an index that can be recreated out of the data of another stream.
	/// </summary>
	internal class Storage
	{
		private Tablespace tablespace;      // Catalog tablespace
		private int pageSize;               // Current page size
		/// <summary>
		/// A value of -1 makes CalcSize read the root directory size instead of a directory entry.
		/// </summary>
		private int dirIndex;               // -1 for main storage, otherwise dir entry index
		private Encryption encryption;      // Used to encrypt/decrypt data on read/write operations
		private bool inMemory = false;      // true if whole stream should be buffered in memory
		private int firstTileNo;
		private int lastTileNo = -1;


		internal static int MinPageSize
		{
			get { return 256; }
		}


		internal static int MaxPageSize
		{
			get { return 262144; }
		}


		internal static bool IsValidPageSize(int pageSize)
		{
			bool result = false;
			// Only powers of two from 256 to 262144 are valid, because the tile index and offset
			// math divides tile size and page size evenly.
			if (pageSize >= Storage.MinPageSize && pageSize <= Storage.MaxPageSize)
				for (int ps = Storage.MinPageSize; ps <= Storage.MaxPageSize; ps *= 2)
					if (pageSize == ps)
					{
						result = true;
						break;
					}
			return result;
		}


		internal Storage(Tablespace tablespace, int firstTileNo, int dirIndex, Encryption encryption, bool inMemory)
		{
			this.tablespace = tablespace;
			this.firstTileNo = firstTileNo;
			this.dirIndex = dirIndex;
			this.encryption = encryption;
			this.inMemory = inMemory;
			this.pageSize = tablespace.TileSize;
		}


		internal void Dispose()
		{ }


		/// <summary>
		/// True if whole stream is buffered in memory
		/// </summary>
		internal bool InMemory
		{
			get { return this.inMemory; }
		}

		/// <summary>
		/// Encryption information.
		/// </summary>
		internal Encryption Encryption
		{
			get { return this.encryption; }
		}

		/// <summary>
		/// Index of first tile for this storage
		/// </summary>
		internal int FirstTileNo
		{
			get { return this.firstTileNo; }
		}


		/// <summary>
		/// Index of last tile for this storage
		/// </summary>
		internal int LastTileNo
		{
			get { return this.lastTileNo; }
		}


		/// <summary>
		/// Sets the index of last tile for this storage
		/// </summary>
		internal void SetLastTileNo(int lastTileNo)
		{
			this.lastTileNo = lastTileNo;
		}


		/// <summary>
		/// Sets the storage to the given size
		/// </summary>
		/// <param name="size"></param>
		internal void SetStorageSize(long size)
		{
            this.tablespace.SetStorageSize(this, this.dirIndex, size, tablespace.TileMulti(this.pageSize));
		}


		/// <summary>
		/// Writes all changed data to disk.
		/// </summary>
		internal void CommitChanges()
		{
			this.Tablespace.CommitChanges(this, this.firstTileNo, this.dirIndex);
		}


		/// <summary>
		/// Reverts changes made since the last commit.
		/// </summary>
		internal void DiscardChanges()
		{
			this.Tablespace.DiscardChanges(this);
		}


		/// <summary>
		/// Invalidates the cache of all the tiles belonging to this storage.
		/// </summary>
		internal void Invalidate()
		{
			this.Tablespace.InvalidateStorage(this);
		}


		/// <summary>
		/// Access the tablespace the storage belongs to.
		/// </summary>
		internal Tablespace Tablespace
		{
			get { return this.tablespace; }
		}


		/// <summary>
		/// Gets or changes the data page size.
		/// </summary>
		/// <remarks>
		/// The data page size must be a power of 2. The minimum is 256 The maximum is 262144.
		/// </remarks>
		internal int PageSize
		{
			get { return this.pageSize; }
			set
			{
				if (!Storage.IsValidPageSize(value))			
					throw new ArgumentOutOfRangeException("PageSize", "PageSize must satisfy condition p e {256, 512, 1024...65768}");
				// Cached tiles laid out for the old page size are invalidated before the size
				// changes, so no stale data is read with the new size.
				if (value != this.pageSize)
				{
					// Clear all tiles
                    short tileMulti = this.tablespace.TileMulti(this.pageSize);
                    Tile startTile = this.Tablespace.FindTile(this, 0, tileMulti, false);
					this.Invalidate();

					this.pageSize = value;
				}
			}
		}


		// Assumes that tablespace is locked
		internal void ReadData(long index, int count, byte[] data)
		{
			int done = 0;
			while (done < count)
			{
				// Calculate tile index for this page
				int tileIndex = this.CalcTileIdxForPageNo((int)(index / this.PageSize));
				// Load tile from database file
                Tile tile = this.Tablespace.FindTile(this, tileIndex, (short)this.Tablespace.TileMulti(this.PageSize), false);

				// Calculate offset and number of bytes to read from tile
				int tileOffset = (this.CalcTileOffsetForPageNo((int)(index / this.PageSize)) + (int)(index % this.PageSize));
				int numBytesForTile = count - done;
				// Each iteration copies at most up to the end of the current page. A range that
				// crosses a page boundary continues on the next page's tile.
				if ((int)(index % this.PageSize) + numBytesForTile > this.PageSize)
					numBytesForTile = this.PageSize - (int)(index % this.PageSize);
				// Copy data to target
				Buffers.GetBytes(tile.Data, tileOffset, data, done, numBytesForTile);

				// Adjust values and continue with next tile, if neccessary
				done += numBytesForTile;
				index += numBytesForTile;
			}
		}


		// Assumes that tablespace is locked
		internal void WriteData(long index, int count, byte[] data, bool allowAppend)
		{
			int done = 0;
			while (done < count)
			{
				int tileIndex = CalcTileIdxForPageNo((int)(index / PageSize));
				Tile tile = this.Tablespace.FindTile(this, tileIndex, this.Tablespace.TileMulti(this.PageSize), allowAppend);
				// With allowAppend false, a write past the existing tiles gets null here and
				// fails.
				if (tile == null)
					throw new TurboDBStorageException("Storage is corrupt: Requested tile does not exist.", null);

				int tileOffset = (this.CalcTileOffsetForPageNo((int)(index / this.PageSize)) + (int)(index % this.PageSize));
				int numBytesForTile = count - done;
				if ((int)(index % this.PageSize) + numBytesForTile > this.PageSize)
					numBytesForTile = this.PageSize - (int)(index % this.PageSize);
				Buffers.SetBytes(tile.Data, tileOffset, data, done, numBytesForTile);
				tile.Modified = true;

				done += numBytesForTile;
				index += numBytesForTile;
			}
		}


		/// <summary>
		/// Returns the number of bytes in the storage.
		/// </summary>
		internal long CalcSize()
		{
			long size;
			if (this.dirIndex < 0)
				size = this.tablespace.RootDirSize;
			else
			{
				DirectoryEntry entry;
				this.tablespace.RootDirectory.GetEntry(this.dirIndex, out entry);
				size = entry.size;
			}
			return size;
		}


		internal int CalcTileIdxForPageNo(int pageNo)
		{
			int index;
			// If tiles are larger than pages, several pages share one tile. For example, with tile
			// size 4096 and page size 1024, page 5 is tile 1 at offset 1024. If pages are larger,
			// one page spans several tiles. For example, with page size 8192 and tile size 4096,
			// page 3 starts at tile 6.
			if (this.tablespace.TileSize > this.pageSize)
				index = pageNo / (int)(this.tablespace.TileSize / this.pageSize);
			else
				index = pageNo * (int)(this.pageSize / this.tablespace.TileSize);
			return index;
		}


		internal int CalcTileOffsetForPageNo(int pageNo)
		{
			int offset;
			if (this.tablespace.TileSize > this.pageSize)
				offset = (pageNo % (int)(this.tablespace.TileSize / this.pageSize)) * this.pageSize;
			else
				offset = 0;
			return offset;
		}


		/// <summary>
		/// This method changes the name of the storage. Note that the old storage instance becomes invalid after renaming the storage.
		/// </summary>
		/// <param name="newName">New name for the storage</param>
		/// <param name="overwrite">if true, an existing storage with the new name will be overwritten; otherwise, an exception is thrown</param>
		internal void Rename(string newName, bool overwrite)
		{
            this.tablespace.RenameStorage(this.dirIndex, newName, overwrite);
		}


		private void CheckTablespaceOpen()
		{
			this.tablespace.CheckOpen();
		}
	}
}
