/*
 * Manages a compound file (a tablespace) that holds many named storages in fixed-size tiles, and
 * keeps a registry of the open tablespaces. Tile 0 holds a header and the start of a file
 * allocation table (FAT) whose entries chain each storage's tiles. Tile 1 starts the root
 * directory, which maps names to first tiles and sizes, and freed tiles form a chain whose head is
 * kept in the header. Tablespace caches tiles in memory, orders them from most to least recently
 * used, recycles buffers through pools and gives new tiles file positions only when their storage
 * commits. PageManager creates, opens, closes and compresses tablespace files, on disk or in
 * isolated storage, and forwards storage calls to the tablespace registered under a file name.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Threading;

using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Header and FAT access goes through masterPage, directory access through rootDirectory, and
	/// data through the tile cache. Most public operations lock the instance, and the lock is
	/// re-entrant, so RenameStorage can call DeleteStorage while holding it.
	/// </summary>
	internal class Tablespace
	{

		/// <summary>
		/// The stream must be positioned at the start of the file, because tag, version and tile
		/// size are read from the current position. The master storage is the chain starting at
		/// tile 0 and the root directory the chain starting at tile 1; both get dirIndex -1, so no
		/// directory entry describes them.
		/// </summary>
		public Tablespace(string fileName, Stream stream, int memoryLimitKB, bool inMemory)
		{
			this.fileName = fileName;
			// headerSize is 1024, so this converts kilobytes to bytes: 40000 KB gives 40,960,000
			// bytes, replacing the field's default.
			this.memoryLimit = headerSize * memoryLimitKB;
			this.inMemory = inMemory;
			tiles = new Dictionary<long, Tile>();
			// One slot per buffer size class; GetUnusedTile creates each queue the first time it
			// is needed.
			unusedTiles = new Queue<Tile>[maxTilesPerPage]; 
			temporaryTiles = new List<Tile>(1000);

			var reader = new BinaryReader(stream);
			if (reader.ReadInt32() != compoundFileTag)
				throw new StorageCannotOpenException("The file is not a valid TurboDB table space");
			version = reader.ReadInt32();
			if (version != compoundFileVer)
				throw new StorageCannotOpenException("The table space file has not the current version");
			tileSize = reader.ReadInt32();
			this.stream = stream;
			masterStorage = new Storage(this, 0, -1, null, inMemory);
			masterStorage.PageSize = tileSize;
			masterPage = new PageSite(masterStorage);
			rootDirectory = new StorageDir(this, 1, -1, null, inMemory);
			rootDirectory.PageSize = tileSize;
			rootPage = new PageSite(rootDirectory);
		}


		/// <summary>
		/// Writes an empty two-tile tablespace to a stream assumed to be empty, since the filler
		/// loops count from the current Length. The header ints land at offsets 0, 4, 8, 0x0C,
		/// 0x10, 0x14 and 0x18, which match the offset constants. A negative free-tile head
		/// (Int32.MinValue here) means the free list is empty. With 8192-byte tiles the result is
		/// 16384 bytes.
		/// </summary>
		public static void CreateNew(int tileSize, Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			// header
			writer.Write(compoundFileTag);
			// version
			writer.Write(compoundFileVer);
			// page size
			writer.Write(tileSize);
			// tile count
			writer.Write(2);
			// root page size
			writer.Write(0);
			// free tile
			writer.Write(Int32.MinValue);
			// garbage
			writer.Write((int)0);
			// filler
			for (long i = writer.BaseStream.Length; i < headerSize; i += 4)
				writer.Write(0);
			// FAT enties fpr tile 0 and 1
			writer.Write(-1);
			// The FAT starts at headerSize; -1 entries make tiles 0 and 1 each a chain of one
			// tile.
			writer.Write(-1);
			// filler
			for (long i = writer.BaseStream.Length; i < tileSize; i += 4)
				writer.Write(0x8888);
			// root dir entry
			byte[] rootDirEntry = new byte[109];
			// Tile 1 begins with one 109-byte directory entry with an empty name, followed by
			// filler up to the end of the second tile.
			StorageDir.EncodeEntry("", StorageType.Normal, -1, 0, rootDirEntry);
			writer.BaseStream.Write(rootDirEntry, 0, rootDirEntry.Length);
			// filler
			for (long i = writer.BaseStream.Length; i < 2 * tileSize; i += 4)
				writer.Write(0x7777);
		}


		/// <summary>
		/// Pages are unloaded and disposed before the storages they read from, and the stream is
		/// flushed and closed last. Setting it to null makes later CheckOpen calls throw.
		/// </summary>
		internal void Close()
		{
			masterPage.UnloadPage();
			rootPage.UnloadPage();
			masterPage.Dispose();
			masterPage = null;
			masterStorage.Dispose();
			masterStorage = null;
			rootPage.Dispose();
			rootPage = null;
			rootDirectory.Dispose();
			rootDirectory = null;
			stream.Flush();
			stream.Close();
			stream = null;
		}


		internal string FileName { get { return fileName; } }

		internal int TileSize { get { return tileSize; } }

		internal StorageDir RootDirectory { get { return rootDirectory; } }

		/// <summary>
		/// Stored in the header at 0x10. Each access reloads master page 0 first, because
		/// masterPage may currently hold a later FAT page.
		/// </summary>
		internal int RootDirSize
		{
			get {
				masterPage.LoadPage(0);
				return masterPage.GetInt32(rootDirSizeOffset);
			}
			set {
				masterPage.LoadPage(0);
				masterPage.SetInt32(rootDirSizeOffset, value);
			}
		}

		/// <summary>
		/// memorySize only grows, in GetUnusedTile, so pooling or evicting tiles never turns this
		/// back to false.
		/// </summary>
		internal bool IsCacheSizeReached { get { return memorySize > memoryLimit; } }

		internal void CheckOpen()
		{
			if (stream == null)
				throw new TurboDBStorageException("Tablespace is not open.", null);
		}


		/// <summary>
		/// Integer division: a 32768-byte page with 8192-byte tiles spans 4 tiles, and any page no
		/// larger than a tile spans 1.
		/// </summary>
		internal short TileMulti(int pageSize)
		{
			return pageSize <= tileSize ? (short)1 : (short)(pageSize / tileSize);
		}


		internal Storage GetStorage(string name, Encryption encryption)
		{
			return GetStorage(name, encryption, false);
		}


		/// <summary>
		/// Returns null rather than throwing when the name has no directory entry. Each call builds
		/// a new Storage over the chain whose first tile the entry records.
		/// </summary>
		internal Storage GetStorage(string name, Encryption encryption, bool inMemory)
		{
			lock (this) {
				Storage storage = null;
				int dirIndex = rootDirectory.Find(name);
				if (dirIndex >= 0) {
					storage = new Storage(this, rootDirectory.GetTileNo(dirIndex), dirIndex, encryption, inMemory);
				}
				return storage;
			}
		}


		/// <summary>
		/// Only the root directory exists; any other name, null included, throws.
		/// </summary>
		internal StorageDir GetStorageDir(string directoryName)
		{
			StorageDir dir = null;
			if (directoryName == "")
				dir = rootDirectory;
			else
				throw new ArgumentException("Not a valid directory name in GetStorageDir");
			return dir;
		}

		// storages
		public void CreateStorage(string name, int pageSize)
		{
			lock (this) {
				CheckStorageName(name);
				if (rootDirectory.Find(name) >= 0)
					throw new StorageAlreadyExistsException(name);
				// A page size of zero or less defaults to one tile.
				if (pageSize <= 0)
					pageSize = tileSize;
				// A negative first tile and an unknown last tile make AddTile allocate a fresh run
				// without linking it to any chain. Because the first argument is not 0, the FAT
				// may first grow by a tile.
				int tileNo = AddTile(-2, -1, TileMulti(pageSize));
				int idx = rootDirectory.AddEntry(name, StorageType.Normal, tileNo);
				// Directory entries are 109 bytes each, and the recorded directory size only ever
				// grows: adding at index 3 requires 436 bytes.
				if ((idx + 1) * 109 > RootDirSize)
					RootDirSize = (idx + 1) * 109;
				rootDirectory.UpdateEntry(idx, tileNo, pageSize);
				// Two commits persist the new directory entry and the header and FAT changes that
				// AddTile made.
				rootDirectory.CommitChanges();
				masterStorage.CommitChanges();
			}
		}


		internal void DeleteStorage(string name)
		{
			lock (this) {
				// search name
				int dirIdx = rootDirectory.Find(name);
				if (dirIdx < 0)
					throw new StorageNotFoundException(name);

				// free storage
				DirectoryEntry entry = new DirectoryEntry(0);
				rootDirectory.GetEntry(dirIdx, out entry);
				// Size 0 puts the whole chain, first tile included, on the free list and drops
				// every cached tile of the storage.
				Cut(entry.firstTileNo, 0, 1);

				// remove from root table
				rootDirectory.DeleteEntry(dirIdx);
				rootDirectory.CommitChanges();
				masterStorage.CommitChanges();
			}
		}


		/// <summary>
		/// The existing target is removed only when overwrite is set; the nested DeleteStorage
		/// re-enters this lock.
		/// </summary>
		internal void RenameStorage(int dirIndex, string newName, bool overwrite)
		{
			lock (this) {
				// overwrite existing?
				if (rootDirectory.Find(newName) >= 0) {
					if (overwrite)
						DeleteStorage(newName);
					else
						throw new StorageAlreadyExistsException(newName);
				}

				// set the new name
				DirectoryEntry entry = new DirectoryEntry(0);
				rootDirectory.GetEntry(dirIndex, out entry);
				entry.name = newName;
				rootDirectory.SetEntry(dirIndex, entry);
				rootDirectory.CommitChanges();
				masterStorage.CommitChanges();
			}
		}


		internal bool ExistsStorage(string name)
		{
			lock (this) {
				return rootDirectory.Find(name) >= 0;
			}
		}


		/// <summary>
		/// Trims the chain to hold size bytes, gives the storage its new last tile (-1 when size is
		/// 0), and records the size in the directory unless dirIndex is negative.
		/// </summary>
		internal void SetStorageSize(Storage storage, int dirIndex, long size, short multi)
		{
			lock (this) {
				// cut off unused tiles
				int lastTileNo = Cut(storage.FirstTileNo, size, multi);
				storage.SetLastTileNo(lastTileNo);
				if (dirIndex >= 0)
					rootDirectory.UpdateEntry(dirIndex, storage.FirstTileNo, size);
				rootDirectory.CommitChanges();
				masterStorage.CommitChanges();
			}
		}


		internal void CommitChanges(Storage storage, int firstTileNo, int dirIndex)
		{
			// && binds tighter than ||, so in-memory tablespaces or storages are still written
			// once the cache exceeds its limit.
			if (!inMemory && !storage.InMemory || IsCacheSizeReached) {
				lock (this) {
					// find new tiles
					temporaryTiles.Clear();
					// Tiles with tileNo < 0 were created by CreateNewTile and have no file
					// position yet. Modified tiles met before the first such tile are written
					// here; the rest wait until positions are assigned.
					foreach (Tile tile in tiles.Values) {
						if (tile.firstTileNo != storage.FirstTileNo)
							continue;
						if (tile.tileNo < 0)
							temporaryTiles.Add(tile);
						// write only the first tile
						if (temporaryTiles.Count == 0 && tile.Modified) {
							SaveTile(storage, tile);
							tile.Modified = false;
						}
					}

					// Directory and header are committed only in this branch. Sorting by tileIdx
					// makes each AddTile append after the previous one, so the FAT chain order
					// matches the index order that FindTilePosition walks.
					if (temporaryTiles.Count > 0) {
						// sort new tiles by fat position
						temporaryTiles.Sort(tileComparer);
						// allocate tiles
						foreach (Tile tile in temporaryTiles) {
							// SaveTile seeks to tileNo * tileSize, so every new tile must have a
							// position before any tile is written.
							tile.tileNo = AddTile(storage.FirstTileNo, storage.LastTileNo, tile.multi);
							storage.SetLastTileNo(tile.tileNo + tile.multi - 1);
						}
						// write tiles
						int maxTileIdx = 0;
						foreach (Tile tile in tiles.Values) {
							if (tile.firstTileNo != storage.FirstTileNo || !tile.Modified)
								continue;
							SaveTile(storage, tile);
							tile.Modified = false;
							if (tile.tileIdx + tile.multi > maxTileIdx)
								maxTileIdx = tile.tileIdx + tile.multi;
						}
						// update the root directory entry for the first tile if tile(s) have been added
						if (temporaryTiles.Count > 0 && dirIndex >= 0)
							rootDirectory.UpdateEntry(dirIndex, firstTileNo, maxTileIdx * tileSize);
						rootDirectory.CommitChanges();
						masterStorage.CommitChanges();
						temporaryTiles.Clear();
					}
				}
			}
		}


		/// <summary>
		/// Unsaved data of the storage is lost; tiles that already have a file position are read
		/// again on the next FindTile.
		/// </summary>
		internal void DiscardChanges(Storage storage)
		{
			lock (this) {
				// remove new tiles from the cache
				temporaryTiles.Clear();
				// Tiles are collected first, because removing dictionary entries while enumerating
				// it would throw InvalidOperationException.
				foreach (Tile tile in tiles.Values) {
					if (tile.firstTileNo == storage.FirstTileNo && tile.Modified)
						temporaryTiles.Add(tile);
				}
				foreach (Tile tile in temporaryTiles) {
					Unchain(tile);
					tiles.Remove(CalcTileKey(tile));
					tile.Reset();
					ReturnTile(tile);
				}
			}
		}


		/// <summary>
		/// Drops every cached tile of the storage. Locked tiles leave the cache but are not pooled,
		/// so their holders keep their buffers.
		/// </summary>
		internal void InvalidateStorage(Storage storage)
		{
			lock (this) {
				temporaryTiles.Clear();
				foreach (Tile tile in tiles.Values) {
					if (tile.firstTileNo != storage.FirstTileNo)
						continue;
					temporaryTiles.Add(tile);
				}
				foreach (Tile tile in temporaryTiles) {
					Unchain(tile);
					tiles.Remove(CalcTileKey(tile));
					if (tile.Locks <= 0) {
						tile.Reset();
						ReturnTile(tile);
					}
				}
			}
		}


		/// <summary>
		/// Dictionary.Add throws on a duplicate key, so the tile must not already be cached.
		/// </summary>
		internal Tile LoadTile(Storage storage, int tileIdx, int tileNo, short multi)
		{
			lock (this) {
				Tile tile = GetUnusedTile(multi);
				tile.tileNo = tileNo;
				// The offset is computed in long, so it does not wrap once tileNo * tileSize
				// passes int.MaxValue.
				stream.Seek((long)tileNo * tileSize, SeekOrigin.Begin);
				stream.Read(tile.data, 0, multi * tileSize);
				if (storage.Encryption != null) {
					// Pages per tile: with 2048-byte pages and 8192-byte tiles, 4 pages are
					// decrypted at offsets 0, 2048, 4096 and 6144. Pages as large as a tile or
					// larger get one pass over PageSize bytes.
					int n = storage.PageSize >= tileSize ? 1 : tileSize / storage.PageSize;
					for (int i = 0; i < n; i++) {
						// do not touch root page
						if (tileIdx == 0 && i == 0)
							continue;
						storage.Encryption.Decrypt(tile.data, i * storage.PageSize, storage.PageSize);
					}
				}
				// The key uses the storage's first tile and the index, not the file position, so
				// later lookups need no FAT walk.
				tile.SetId(storage.FirstTileNo, tileIdx);
				tiles.Add(CalcTileKey(tile.firstTileNo, tile.tileIdx), tile);
				return tile;
			}
		}


		internal Tile CreateNewTile(Storage storage, int tileIdx)
		{
			lock (this) {
				// new tile has first data page filled with 0x00s
				Tile tile = GetUnusedTile(TileMulti(storage.PageSize));
				tile.tileNo = -1;
				tile.SetId(storage.FirstTileNo, tileIdx);
				tiles.Add(CalcTileKey(tile), tile);
				return tile;
			}
		}


		/// <summary>
		/// Chains 0 and 1 answer index 0 without touching the FAT. Otherwise the FAT is followed
		/// tileIdx steps: index 2 of the chain 7→12→13 gives 13. A chain that is too short yields
		/// its negative end marker.
		/// </summary>
		internal int FindTilePosition(int firstTileNo, int tileIdx)
		{
			lock (this) {
				if (firstTileNo == 0 && tileIdx == 0)
					return 0;
				if (firstTileNo == 1 && tileIdx == 0)
					return 1;
				int tileNo = firstTileNo;
				for (int i = 0; i < tileIdx; i++) {
					tileNo = GetFATEntry(tileNo);
					if (tileNo < 0)
						break;
				}
				return tileNo;
			}
		}


		/// <summary>
		/// The newest tile is lastUsedTile, next points to older tiles and prior to newer ones. A
		/// tile created through allowNew has no file position and joins this chain only on a later
		/// lookup.
		/// </summary>
		internal Tile FindTile(Storage storage, int tileIdx, short multi, bool allowNew)
		{                                
			lock (this) {
				Tile tile;
				tiles.TryGetValue(CalcTileKey(storage.FirstTileNo, tileIdx), out tile);
				if (tile == null) {
					int tileNo = FindTilePosition(storage.FirstTileNo, tileIdx);
					if (tileNo >= 0) {
						tile = LoadTile(storage, tileIdx, tileNo, multi);
						tile.SetId(storage.FirstTileNo, tileIdx);
					}
				}
				// chain
				if (tile != null && tile != lastUsedTile) {
					tile.Unchain();
					if (lastUsedTile == null)
						lastUsedTile = tile;
					else {
						lastUsedTile.prior = tile;
						tile.next = lastUsedTile;
						lastUsedTile = tile;
					}
				}
				if (tile == null && allowNew) {
					tile = CreateNewTile(storage, tileIdx);
					// tile must be committed by the caller
				}
				return tile;
			}
		}


		/// <summary>
		/// Appends multi consecutive tiles after lastTileNo and returns the first new tile number.
		/// A runs of free tiles that are both chained and numbered consecutively is reused before
		/// the file grows. The caller holds the lock.
		/// </summary>
		protected int AddTile(int firstTileNo, int lastTileNo, short multi)
		{
			// skip if lastTileNo is known or if there are no tiles
			int tileNo = lastTileNo;                               
			// When lastTileNo is unknown, the chain is walked from firstTileNo to its last tile; a
			// negative firstTileNo means there is no chain to link to.
			if (tileNo < 0 && firstTileNo >= 0) {
				// find last tile of file
				int ftn = firstTileNo;
				while (ftn >= 0) {
					tileNo = ftn;
					ftn = GetFATEntry(tileNo);
				}
			}
			// add new tile
			// check if a free tile is available
			short found = -1;
			int tileFirstFree = FirstFreeTile;
			int tileLastFree = -1;
			int nextTileNo;
			// Example with multi 2 and free list 5→9→10→-1: tile 5 links to 9, not 6, so
			// tileLastFree becomes 5 and the search moves to 9. There 10 = 9 + 1, so the run at 9
			// is taken.
			for (; tileFirstFree >= 0; tileFirstFree = nextTileNo) {
				nextTileNo = tileFirstFree;
				for (found = 1; found < multi; found++) {
					nextTileNo = GetFATEntry(nextTileNo);
					if (nextTileNo != tileFirstFree + found)
						break;
				}
				if (found >= multi)
					break;
				tileLastFree = tileFirstFree + found - 1;
			}
			int result;
			if (found >= multi) {
				// reuse free tiles
				result = tileFirstFree;
				// Unlinks the run: its predecessor, or the header's head, takes over the entry
				// after the run's last tile; in the example 5 now points to -1.
				if (tileLastFree >= 0)
					SetFATEntry(tileLastFree, GetFATEntry(tileFirstFree + multi - 1));
				else
					FirstFreeTile = GetFATEntry(tileFirstFree + multi - 1);
			}
			else {
				// allocate new tile
				// reserve tile count in txd file
				if (firstTileNo != 0 && CalcFatTileCount(TileCount + multi) > CalcFatTileCount(TileCount)) {
					// Entries for the new tiles would overflow the FAT into one more tile, so that
					// tile is first added to the master chain. The nested call passes 0 as
					// firstTileNo, which skips this branch and stops the recursion.
					int newMetaTile = AddTile(0, masterStorage.LastTileNo, 1);
					masterStorage.SetLastTileNo(newMetaTile);
				}
				// New tiles are numbered from the old count, so the file grows at its end.
				result = TileCount;
				TileCount += multi;
			}
			// link tile
			if (tileNo >= 0)
				SetFATEntry(tileNo, result);
			// reset new tile entries
			for (int i = 0; i < multi - 1; i++)
				SetFATEntry(result + i, result + i + 1);
			// The run is chained internally and terminated, so a FAT walk steps through its tiles
			// one by one.
			SetFATEntry(result + multi - 1, -1);
			return result;
		}


		/// <summary>
		/// Pages are encrypted in place for the write, and decrypted again in finally so the cached
		/// buffer is plaintext even if the write throws. The page at the storage's first tile
		/// position is left untouched.
		/// </summary>
		protected void SaveTile(Storage storage, Tile tile)
		{
			stream.Seek((long)tile.tileNo * tileSize, SeekOrigin.Begin);
			int n = storage.PageSize >= tileSize ? 1 : tileSize / storage.PageSize;
			if (storage.Encryption != null) {
				for (int i = 0; i < n; i++) {
					// do not touch unknown data in the root page
					if (tile.tileNo == storage.FirstTileNo && i == 0)	// first tile
						continue;
					storage.Encryption.Encrypt(tile.Data, storage.PageSize * i, storage.PageSize);
				}
			}
			try {
				stream.Write(tile.Data, 0, tile.multi * tileSize);
			}
			finally {
				if (storage.Encryption != null) {
					for (int i = 0; i < n; i++) {
						// do not touch unknown data in the root page
						if (tile.tileNo == storage.FirstTileNo && i == 0)	// first tile
							continue;
						storage.Encryption.Decrypt(tile.Data, storage.PageSize * i, storage.PageSize);
					}
				}
			}
		}


		/// <summary>
		/// Looks at the cached tiles of every storage, not just one.
		/// </summary>
		protected bool IsModified
		{
			get {
				bool modified = false;
				foreach (Tile tile in tiles.Values) {
					if (tile.Modified) {
						modified = true;
						break;
					}
				}
				return modified;
			}
		}


		// Checks if a storage name is valid
		private void CheckStorageName(String name) {
			// Only the length (1 to 79) is checked here.
			if (name == null || name.Length < 1 || name.Length > 79)
				throw new TurboDBStorageException("'{0}' is an invalid storage name. Storage names must have at least one and at most 79 characters. The characters must be valid file name characters under Windows and exist in code page 1252.", null, name);
		}


		// ------------------------ Low-level Tile functions --------------------------

		// calculates the number of tiles needed for the header and the FAT
		int CalcFatTileCount(int tileCount)
		{
			// A 1024-byte header is followed by 4 bytes per tile. With 8192-byte tiles, 1792
			// entries fit in one tile, giving (7168 + 1023) / 8192 + 1 = 1; 1793 entries need 2.
			return (tileCount * 4 + headerSize - 1) / tileSize + 1;
		}


		// gets the number of tiles within the tablespace file.
		int TileCount
		{
			get {
				masterPage.LoadPage(0);
				return masterPage.GetInt32(tileCountOffset);
			}
			set {
				masterPage.LoadPage(0);
				masterPage.SetInt32(tileCountOffset, value);
			}
		}


		// gets the first free fat entries
		int FirstFreeTile
		{
			get {
				masterPage.LoadPage(0);
				return masterPage.GetInt32(firstFreeTileOffset);
			}
			set {
				masterPage.LoadPage(0);
				masterPage.SetInt32(firstFreeTileOffset, value);
			}
		}


		int GetFATEntry(int tileNo)
		{
			// For tile 10 the entry lies at 1024 + 40 = 1064, which is page 0, offset 1064. Later
			// pages are reached through the master storage's own chain.
			int pos = headerSize + tileNo * 4;
			masterPage.LoadPage(pos / tileSize);
			return masterPage.GetInt32(pos % tileSize);
		}


		void SetFATEntry(int tileNo, int nextTileNo)
		{
			int pos = headerSize + tileNo * 4;
			masterPage.LoadPage(pos / tileSize, false);
			masterPage.SetInt32(pos % tileSize, nextTileNo);
		}


		/// <summary>
		/// Walks to the oldest end, then evicts toward newer tiles, skipping locked or modified
		/// ones. At most one fifth of all buffers is evicted, counting cached and pooled: 400
		/// cached plus 100 pooled allows 100. Evicted buffers go to the pools, so memorySize stays
		/// unchanged.
		/// </summary>
		void Shrink()
		{
			Tile lastTile = lastUsedTile;
			for (; lastTile != null && lastTile.next != null; lastTile = lastTile.next)
				;

			int shiftCount = tiles.Count;
			foreach (Queue<Tile> queue in unusedTiles) {
				if (queue != null)
					shiftCount += queue.Count;
			}
			shiftCount /= 5;

			while (shiftCount > 0 && lastTile != null) {
				if (lastTile.Locks <= 0 && !lastTile.Modified) {
					tiles.Remove(CalcTileKey(lastTile));
					var prior = lastTile.prior;
					Unchain(lastTile);
					lastTile.Reset();
					ReturnTile(lastTile);
					lastTile = prior;
					shiftCount--;
				}
				else {
					lastTile = lastTile.prior;
				}
			}
		}


		void Unchain(Tile tile)
		{
			if (tile == lastUsedTile)
				lastUsedTile = tile.next;
			tile.Unchain();
		}


		Tile GetUnusedTile(short multi)
		{
			int idx = -1;
			// Slot index is floor(log2(multi)): multi 1 gives 0, 4 gives 2 and 32 gives 5.
			for (short m = multi; m > 0; m >>= 1)
				idx++;

			if (unusedTiles[idx] == null)
				unusedTiles[idx] = new Queue<Tile>();

			if (unusedTiles[idx].Count <= 0) {
				// Shrink runs only when this size class has no spare buffer and the limit is
				// reached. A new buffer is allocated only if the pool is still empty afterwards.
				if (memorySize >= memoryLimit)
					Shrink();
			}

			if (unusedTiles[idx].Count <= 0) {
				unusedTiles[idx].Enqueue(new Tile(tileSize, multi));
				memorySize += (long)multi * tileSize;
			}

			return unusedTiles[idx].Dequeue();
		}


		/// <summary>
		/// Uses the same size class as GetUnusedTile, where this tile's queue was created.
		/// </summary>
		void ReturnTile(Tile tile)
		{
			int idx = -1;
			for (short m = tile.multi; m > 0; m >>= 1)
				idx++;
			unusedTiles[idx].Enqueue(tile);
		}


		long CalcTileKey(int firstTileNo, int tileIdx)
		{
			// The first tile number fills the high 32 bits and the index the low bits: first tile
			// 7 and index 3 give 7 * 2^32 + 3.
			return ((long)firstTileNo << 32) + tileIdx;
		}


		long CalcTileKey(Tile tile)
		{
			return CalcTileKey(tile.firstTileNo, tile.tileIdx);
		}


		/// <summary>
		/// Orders tiles by chain, then by index, so CommitChanges allocates new tiles in index
		/// order.
		/// </summary>
		private class TileComparer : IComparer<Tile>
		{
			public int Compare(Object x, Object y)
			{
				return Compare((Tile)x, (Tile)y);
			}

			public int Compare(Tile x, Tile y)
			{
				if (x.firstTileNo != y.firstTileNo)
					return x.firstTileNo - y.firstTileNo;
				return x.tileIdx - y.tileIdx;
			}

		}

		// Frees all tiles of a storage beginning at TileNo
		int Cut(int firstTileNo, long size, short multi)
		{
			// Cached indexes to keep, rounded up: a size of 20000 with 8192-byte tiles and multi 1
			// keeps indexes 0 to 2.
			int tileCount = (int)((size + tileSize * multi - 1) / (tileSize * multi));
			temporaryTiles.Clear();
			foreach (Tile tile in tiles.Values) {
				if (tile.firstTileNo == firstTileNo && tile.tileIdx >= tileCount) {
					// While checks are active, a locked tile beyond the cut throws before anything
					// has changed. Otherwise locked tiles leave the cache without being pooled.
					if (PageManager.ChecksActive && tile.Locks > 0)
						throw new TurboDBException("The database object is still in use. Check that all commands and readers accessing it have been disposed.");
					temporaryTiles.Add(tile);
				}	
			}
			// remove entries from tiles & join free paragraphs
			foreach (Tile tile in temporaryTiles) {
				Unchain(tile);
				tiles.Remove(CalcTileKey(firstTileNo, tile.tileIdx));
				if (tile.Locks <= 0) {
					tile.Reset();
					ReturnTile(tile);
				}
			}
			// traverse FAT chain
			int rootTileNo = firstTileNo;
			int tileNoToFree = -1;
			long currentSize = 0;
			// A size of 20000 keeps three tiles (8192, 16384, 24576 bytes counted), so
			// tileNoToFree is the third and rootTileNo the fourth. Size 0 stops at once: nothing
			// is kept, the whole chain is freed and -1 is returned.
			do {
				if (currentSize >= size)
					break;
				tileNoToFree = rootTileNo;
				currentSize += tileSize;
				rootTileNo = GetFATEntry(rootTileNo);
			} while (rootTileNo >= 0);
			// A chain that ends before reaching size frees nothing.
			if (rootTileNo >= 0) {
				// free tail of chain
				if (tileNoToFree >= 0)
					SetFATEntry(tileNoToFree, -1);
				// The freed tail, already ending in -1, is appended after the last entry of the
				// free list.
				if (FirstFreeTile < 0)
					FirstFreeTile = rootTileNo;
				else {
					int tileNo = FirstFreeTile;
					int nextTileNo = GetFATEntry(tileNo);
					while (nextTileNo >= 0) {
						tileNo = nextTileNo;
						nextTileNo = GetFATEntry(tileNo);
					}
					SetFATEntry(tileNo, rootTileNo);
				}
			}
			return tileNoToFree;
		}


		internal const int defaultTileSize = 0x2000;
		// 8 KB
		internal const int maxTilesPerPage = 32;	// 256 KB
		const int compoundFileTag = 0x39E47581;
		const int compoundFileVer = 1;
		const int headerSize = 0x00000400;
		const int tileCountOffset = 0x0000000C;
		const int rootDirSizeOffset = 0x00000010;
		const int firstFreeTileOffset = 0x00000014;
		string fileName;
		int version;
		/// <summary>
		/// The constructor replaces this default.
		/// </summary>
		long memoryLimit = 1000000;
		bool inMemory;
		Stream stream;
		Storage masterStorage;
		PageSite masterPage;
		StorageDir rootDirectory;
		PageSite rootPage;
		/// <summary>
		/// Keyed by CalcTileKey; new tiles stay here with tileNo -1 until CommitChanges positions
		/// them.
		/// </summary>
		Dictionary<long, Tile> tiles;
		Queue<Tile>[] unusedTiles;	// [multi][]
		List<Tile> temporaryTiles;
		TileComparer tileComparer = new TileComparer();
		int tileSize;
		Tile lastUsedTile;
		/// <summary>
		/// Bytes of all tile buffers ever allocated, pooled ones included.
		/// </summary>
		long memorySize;

	}

	/// <summary>
	/// Keeps one Tablespace per file name and routes storage calls to it.
	/// </summary>
	internal class PageManager
	{
		// properties

		public static bool ChecksActive
		{
			get { return checksActive; }
			set { checksActive = value; }
		}


		public PageManager()
		{
			isolatedStorage = null;
			tablespaces = new Dictionary<string, Tablespace>();
			random = new Random();
		}
																			 

		public void CreateTablespace(string fileName)
		{
			Stream stream = CreateFileStream(fileName, FileMode.CreateNew, FileAccess.Write);
			Tablespace.CreateNew(Tablespace.defaultTileSize, stream);
			stream.Close();
		}


		/// <summary>
		/// Does nothing if the file is already open here. Streams are opened with FileShare.None,
		/// so a file held elsewhere raises IOException, and opening is retried with 1 to 10 ms
		/// pauses until timeOut seconds have passed. A timeOut of 0 allows a single attempt.
		/// </summary>
		public void OpenTablespace(string fileName, bool inMemory, int memoryLimitKB, int timeOut)
		{
			string tablespaceName = ExtractTablespaceName(fileName);
			if (!tablespaces.ContainsKey(tablespaceName)) {
				if (!FileExists(fileName))
					throw new IOException(String.Format("The file '{0}' does not exist.", fileName));
				DateTime timeOutTime = DateTime.UtcNow.AddSeconds(timeOut);
				Stream stream;
				for (;;) {
					try {
						stream = CreateFileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
						// 40000 KB is the default cache limit.
						if (memoryLimitKB <= 0)
							memoryLimitKB = 40000;
						tablespaces.Add(tablespaceName, new Tablespace(fileName, stream, memoryLimitKB, false));
					}
					catch (IOException) {
						if (DateTime.UtcNow >= timeOutTime)
							throw;
						// The file is used by another process. Wait for a while and check again
						Thread.Sleep(1 + random.Next(10));
						continue;
					}
					break;
				}
			}

		}


		internal void CloseTablespace(string tablespaceName)
		{
			Tablespace tablespace;
			if (tablespaces.TryGetValue(tablespaceName, out tablespace)) {
				tablespace.Close();
				tablespaces.Remove(tablespaceName);
			}
		}


		internal void CloseAndEraseTablespace(string tablespaceName)
		{
			// GetTablespace throws when the tablespace is not open, so the file name is read
			// before closing.
			string fileName = GetTablespace(tablespaceName).FileName;
			CloseTablespace(tablespaceName);
			DeleteFile(fileName);
		}


		internal void CompressTablespace(string fileName, List<string> errors)
		{
			string tablespaceName = ExtractTablespaceName(fileName);
			if (tablespaces.ContainsKey(tablespaceName))
				throw new TurboDBException("Tablespace '{0}'cannot be compressed because it is still in use.", null, tablespaceName);
			// The container is moved to .bak, and every named storage is copied tile by tile into
			// a fresh file. A storage that fails to copy is recorded in errors and its partial
			// copy discarded. The backup is kept when errors occurred.
			string backupFile = fileName + ".bak";
			int errorCount = errors.Count;
			try {
				MoveFile(fileName, backupFile);
			}
			catch (Exception ex) {
				throw new TurboDBException("Cannot create backup copy '{0}'.", ex, backupFile);
			}
			// Both tablespaces use a 40 KB cache, which is 40960 bytes.
			Stream stream = CreateFileStream(backupFile, FileMode.Open, FileAccess.ReadWrite);
			Tablespace backupTablespace = new Tablespace(backupFile, stream, 40, false);
			CreateTablespace(fileName);
			stream = CreateFileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
			Tablespace newTablespace = new Tablespace(fileName, stream, 40, false);
			for (int i = 0; i < backupTablespace.RootDirectory.EntryCount; i++) {
				DirectoryEntry entry;
				backupTablespace.RootDirectory.GetEntry(i, out entry);
				// no root dir entry or master tile
				if (entry.name.Length <= 0 || entry.firstTileNo <= 1)
					continue;
				// create storage
				newTablespace.CreateStorage(entry.name, 0);
				// open source and destination storages
				Storage sourceStorage = backupTablespace.GetStorage(entry.name, null);
				Storage destStorage = newTablespace.GetStorage(entry.name, null);
				PageSite srcPage = new PageSite(sourceStorage);
				PageSite dstPage = new PageSite(destStorage);
				try {
					// Tiles to copy, rounded up: a size of 20000 with 8192-byte tiles gives 3, and
					// a size of 0 gives 1 because -1 / 8192 truncates to 0.
					int tileCount = (int)((entry.size - 1) / backupTablespace.TileSize + 1);
					for (int j = 0; j < tileCount; j++) {
						srcPage.LoadPage(j);
						dstPage.InitPage(j);
						dstPage.SetBytes(0, srcPage.Data, 0, backupTablespace.TileSize);
					}
					destStorage.CommitChanges();
				}
				catch (Exception ex) {
					errors.Add(String.Format("{0}: {1}", entry.name, ex.Message));
					dstPage.UnloadPage();
					destStorage.DiscardChanges();
				}
				dstPage.Dispose();
				srcPage.Dispose();
				destStorage.Dispose();
				sourceStorage.Dispose();
			}
			newTablespace.Close();
			backupTablespace.Close();
			// errors may already hold entries, so only the ones added by this call are counted.
			if (errors.Count == errorCount)
				DeleteFile(backupFile);
		}


		internal bool IsCacheSizeReached(string tablespaceName)
		{
			return GetTablespace(tablespaceName).IsCacheSizeReached;
		}


		internal string GetFullPath(string location)
		{
			string result;
			// A path in isolated storage is returned unchanged.
			if (isolatedStorage == null)
				result = Path.GetFullPath(location);
			else
				result = location; // Could represent a Path in Isolated Stroage.
			return result;
		}


		// storages
		internal Storage GetStorage(string tablespaceName, string storageName, Encryption encryption)
		{
			// throws StorageCannotOpenException if the storage could not be opened
			return GetTablespace(tablespaceName).GetStorage(Path.GetFileName(storageName), encryption);
		}


		/// <summary>
		/// Only the file-name part of storageName is used as the directory name ("dir/t.dat"
		/// becomes "t.dat"), as in GetStorage and DeleteStorage.
		/// </summary>
		public void CreateStorage(string tablespaceName, string storageName, string key, int pageSize)
		{
			// throws StorageCannotCreateException if the storage could not be created
			GetTablespace(tablespaceName).CreateStorage(Path.GetFileName(storageName), pageSize);
		}


		internal void DeleteStorage(string tablespaceName, string storageName)
		{
			// throws StorageCannotDeleteException if the storage database file could not be deleted
			GetTablespace(tablespaceName).DeleteStorage(Path.GetFileName(storageName));
		}

		// util

		internal Tablespace GetTablespace(string tablespaceName)
		{
			Tablespace tablespace;
			tablespaces.TryGetValue(tablespaceName, out tablespace);
			// The same exception type is used for every lookup, not just for creation.
			if (tablespace == null)
				throw new StorageCannotCreateException(String.Format("Tablespace '{0}' does not exist", tablespaceName));
			return tablespace;
		}


		// abstract file access methods (needed for directrory-based storage model)

		protected bool FileExists(string fileName)
		{
			if (isolatedStorage == null)
				return File.Exists(fileName);
			return isolatedStorage.FileExists(fileName);
		}


		protected void DeleteFile(string fileName)
		{
			if (isolatedStorage == null)
				File.Delete(fileName);
			if (isolatedStorage != null)
				isolatedStorage.DeleteFile(fileName);
		}


		protected void MoveFile(string sourceFileName, string destFileName)
		{
			if (isolatedStorage == null)
				File.Move(sourceFileName, destFileName);
			else
				isolatedStorage.MoveFile(sourceFileName, destFileName);
		}


		protected FileStream CreateFileStream(string fileName, FileMode mode, FileAccess access)
		{
			FileStream result = null;
			// Opens the file for exclusive use (FileShare.None) with a 100000-byte buffer.
			if (isolatedStorage == null)
				// String fileName, FileMode mode, FileAccess access, FileShare share
				result = new FileStream(fileName, mode, access, FileShare.None, 100000/*BufferSize*/);
			else
				// String path, FileMode mode, FileAccess access, IsolatedStorageFile isf
				result = new IsolatedStorageFileStream(fileName, mode, access, isolatedStorage);
			return result;
		}

		/// ###########################################################################################
		/// PRIVATE METHODS
		/// ###########################################################################################


		String ExtractTablespaceName(String fileName)
		{
			// The registry key is the file name string exactly as passed.
			return fileName;
		}

		/// <summary>
		/// Null selects the regular file system; the constructor sets it to null.
		/// </summary>
		IsolatedStorageFile isolatedStorage;

		// note that the fields are private as these may change
		Dictionary<string, Tablespace> tablespaces;
		Random random;

		/// <summary>
		/// Static, so one setting applies to every tablespace; Cut reads it.
		/// </summary>
		static bool checksActive = true;

	}
}
