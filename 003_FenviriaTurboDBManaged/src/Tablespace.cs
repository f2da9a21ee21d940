/*
 * Manages one tablespace file split into fixed-size tiles. Tile 0 holds the header and the FAT and
 * is read through the master storage, and tile 1 holds the root directory. Each named storage is a
 * chain of tiles linked by FAT entries, ended by a negative entry. Tiles are cached in a
 * dictionary keyed by first tile and tile index, with an LRU chain and per-multi pools of spare
 * buffers, trimmed by Shrink once memoryLimit is reached. New tiles get file positions only in
 * CommitChanges, through AddTile. Mutating operations lock the instance and commit the root
 * directory before the master storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
    #region TS32[Obfuscation("")]
    internal class Tablespace {

        /// <summary>
        /// Orders tiles by storage and then by index, so CommitChanges allocates file positions for
        /// new tiles in page order.
        /// </summary>
        private class TileComparer : IComparer<Tile> {

            public int Compare(Object x, Object y) {
                return Compare((Tile)x, (Tile)y);
            }

            public int Compare(Tile x, Tile y) {
                if (x.firstTileNo != y.firstTileNo)
                    return x.firstTileNo - y.firstTileNo;
                else
                    return x.tileIdx - y.tileIdx;
            }
        }


        internal const int defaultTileSize=8192; 
        /// <summary>
        /// Also the shift in CalcTileKey and the number of multi pools, so multi ranges from 1 to
        /// 32.
        /// </summary>
        internal const int maxTilesPerPage=32;
        /// <summary>
        /// The constructor rejects any file whose first Int32 differs from this value.
        /// </summary>
        const int compoundFileTag = 971273601;
        const int compoundFileVer = 1;


        /// <summary>
        /// The header fills the first 1024 bytes of tile 0, and the FAT starts right after it with
        /// 4 bytes per tile. The tag, version and tile size sit at offsets 0, 4 and 8, ahead of the
        /// offsets below.
        /// </summary>
        const int headerSize = 1024;
        const int tileCountOffset = 12;
        const int rootDirSizeOffset = 16;
        const int firstFreeTileOffset = 20;
        private long memoryLimit = 1000000;

        string fileName;
        int version;
        bool inMemory;

        Stream stream;

        Storage masterStorage;
        PageSite masterPage;
        StorageDir rootDirectory;
        PageSite rootPage;

        /// <summary>
        /// Keys come from CalcTileKey.
        /// </summary>
        Dictionary<long, Tile> tiles;
        /// <summary>
        /// Indexed by multi minus one; each queue is created the first time GetUnusedTile needs it.
        /// </summary>
        Queue<Tile>[] unusedTiles;

        /// <summary>
        /// Scratch list shared by CommitChanges, DiscardChanges, InvalidateStorage and Cut; it is
        /// only meaningful within a single call.
        /// </summary>
        List<Tile> temporaryTiles;
        Tablespace.TileComparer tileComparer = new Tablespace.TileComparer();
        int tileSize;
        /// <summary>
        /// Head of the LRU chain; next links lead toward tiles used less recently.
        /// </summary>
        Tile lastUsedTile;
        /// <summary>
        /// Only GetUnusedTile adds to this total; returning a tile to a pool does not subtract from
        /// it.
        /// </summary>
        long memorySize;

        /// <summary>
        /// Writes exactly two tiles: tile 0 with header and FAT, and tile 1 with the root
        /// directory.
        /// </summary>
        public static void CreateNew(int tileSize, Stream stream) {
            BinaryWriter writer =new BinaryWriter(stream);

            // Write compound file information
            writer.Write(compoundFileTag);    //  magic value
            writer.Write(compoundFileVer);    //  version
            writer.Write(tileSize);           //  tile size [byte]
            
            // Write master table header
            writer.Write(2);                     //  tile count
            writer.Write(0);                     //  root directory size
            // A negative value means the free list is empty.
            writer.Write(int.MinValue);          //  first free tile
            writer.Write(0);

            // Pads with Int32 zeros up to the 1024-byte header.
            while(writer.BaseStream.Length < headerSize)
                writer.Write(0);

            // Write FAT: first entry of FAT identifies next free tiles at end of stream
            writer.Write(-1);
            writer.Write(-1);
            // Fills the rest of tile 0 with a constant filler value.
            while(writer.BaseStream.Length < tileSize)
                writer.Write(34952);

            // Write root directory: first entry of root directory identifies root directory itself
            byte [] buffer = new byte[109];
            // The entry has an empty name, first tile -1 and size 0.
            StorageDir.EncodeEntry("", StorageType.Normal, -1, 0, buffer);
            writer.BaseStream.Write(buffer, 0, buffer.Length);
            while(writer.BaseStream.Length < 2*tileSize)
                writer.Write(30583);
        }

        /// <summary>
        /// Reads the header from the stream's current position, so the stream must be at offset 0.
        /// memoryLimitKB is multiplied by 1024: a value of 40 gives 40960 bytes.
        /// </summary>
        public Tablespace(string fileName, Stream stream, int memoryLimitKB, bool inMemory)  {
            this.fileName = fileName;
            this.memoryLimit = headerSize * memoryLimitKB;
            this.inMemory = inMemory;

            tiles = new Dictionary<long, Tile>();
            // There is one queue per multi. The queue index is multi minus one, so multi 1 goes
            // to 0, multi 2 to 1 and multi 3 to 2.
            unusedTiles = new Queue<Tile>[32];
            temporaryTiles = new List<Tile>(1000);

            BinaryReader reader = new BinaryReader(stream);
            if(reader.ReadInt32() != compoundFileTag)
                throw new StorageCannotOpenException("The file is not a valid TurboDB table space");
            version = reader.ReadInt32();
            if(version != compoundFileVer)
                throw new StorageCannotOpenException("The table space file has not the current version");
            tileSize = reader.ReadInt32();

            this.stream = stream;

            // Directory index -1 keeps the master storage (tile 0) and the root directory (tile 1)
            // out of any directory entry.
            masterStorage = new Storage(this, 0, -1, null, inMemory);
            masterStorage.PageSize = tileSize;
            masterPage = new PageSite(masterStorage);
            rootDirectory = new StorageDir(this, 1, -1, null, inMemory);
            rootDirectory.PageSize = tileSize;
            rootPage = new PageSite(rootDirectory); 
        }

        /// <summary>
        /// Page sites are unloaded before their storages are disposed, and the stream is flushed
        /// before it is closed. Setting stream to null makes CheckOpen throw afterwards.
        /// </summary>
        internal void Close() {
            // Dispose of table space `
            masterPage.UnloadPage();
            rootPage.UnloadPage();
            masterPage.Dispose();
            masterPage= null;
            masterStorage.Dispose();
            masterStorage= null;
            rootPage.Dispose();
            rootPage = null;
            rootDirectory.Dispose();
            rootDirectory = null;

            // Dispose of stream
            stream.Flush();
            stream.Close();
            stream = null;
        }

        internal string FileName {
            get {return fileName;}
        }

        internal int TileSize {
            get {return tileSize;}
        }

        internal StorageDir RootDirectory {
            get {return rootDirectory;}
        }

        /// <summary>
        /// Directory size in bytes, stored in the master header.
        /// </summary>
        internal int RootDirSize  { 
            get {
                masterPage.LoadPage(0);
                return masterPage.GetInt32(rootDirSizeOffset);
            }
            set {
                masterPage.LoadPage(0);
                masterPage.SetInt32(rootDirSizeOffset, value);
            }
        }

        internal bool IsCacheSizeReached {
            get {return memorySize > memoryLimit;}
        }

        internal void CheckOpen() {
            if(stream == null)
                throw new TurboDBStorageException("Tablespace is not open.", null, new object[0]);
        }

        /// <summary>
        /// A page larger than a tile spans pageSize / tileSize consecutive tiles, rounded up. A
        /// 20000-byte page on 8192-byte tiles gives 3 tiles.
        /// </summary>
        internal short TileMulti(int pageSize) {
            // A page no larger than a tile still takes one whole tile.
            if(pageSize <= tileSize)
                return 1;
            else 
                return (short) ((pageSize + tileSize - 1) / tileSize);
        }

        internal Storage GetStorage(string name, Encryption encryption) {
            return GetStorage(name, encryption, false);
        }

        /// <summary>
        /// Returns null when the name is not found; each call builds a new Storage object.
        /// </summary>
        internal Storage GetStorage(string name, Encryption encryption, bool inMemory) {
            lock(this) {
                Storage storage = null;
                int rootIndex = rootDirectory.Find(name);
                if(rootIndex >= 0)
                    storage = new Storage(this, rootDirectory.GetTileNo(rootIndex), rootIndex, encryption, inMemory);
                return storage;
            }
        }

        /// <summary>
        /// Only the empty name, meaning the root directory, is accepted.
        /// </summary>
        internal StorageDir GetStorageDir(string directoryName) {
            StorageDir directory = null;
            if(directoryName == "")
                directory = rootDirectory;
            else
                throw new System.ArgumentException("Not a valid directory name in GetStorageDir");
            return directory;
        }

        public void CreateStorage(string name, int pageSize) {
            lock(this) {
                // Names must be 1 to 79 characters; duplicates throw before any tile is allocated.
                CheckStorageName(name);

                if(rootDirectory.Find(name) >= 0)
                    throw new StorageAlreadyExistsException(name);
                if(pageSize <= 0)
                    pageSize = tileSize;

                // First tile -2 is negative, so the new tile is linked after no existing chain; it
                // is also not 0, so the FAT-growth check in AddTile still applies.
                int tileNo = AddTile(-2, -1, TileMulti(pageSize));
                int dirIndex = rootDirectory.AddEntry(name, StorageType.Normal, tileNo);
                // The third entry (index 2) needs 3 * 109 = 327 bytes, so the size only grows.
                if((dirIndex+1) * 109 > RootDirSize)
                    RootDirSize = (dirIndex+1) * 109;
                // Records one page as the size of the new storage.
                rootDirectory.UpdateEntry(dirIndex, tileNo, pageSize);

                rootDirectory.CommitChanges();
                masterStorage.CommitChanges();
            }
        }

        internal void DeleteStorage(string name)  {
            lock(this) {
                int dirIndex = rootDirectory.Find(name);
                if(dirIndex < 0)
                    throw new StorageNotFoundException(name);
                DirectoryEntry dirEntry = new DirectoryEntry(0);
                rootDirectory.GetEntry(dirIndex, out dirEntry);
                // Size 0 makes Cut keep no tile, so the whole chain starting at firstTileNo moves
                // to the free list.
                Cut(dirEntry.firstTileNo, 0, 1);
                rootDirectory.DeleteEntry(dirIndex);

                rootDirectory.CommitChanges();
                masterStorage.CommitChanges();
            }
        }

        internal void RenameStorage(int dirIndex, string newName, bool overwrite)   {
            lock(this) {
                // When overwrite is set, an existing storage with the new name is deleted first;
                // otherwise the rename throws.
                if (rootDirectory.Find(newName) >= 0 )
                    if (overwrite)
                        DeleteStorage(newName);
                    else
                        throw new StorageAlreadyExistsException(newName);
                DirectoryEntry dirEntry = new DirectoryEntry(0);
                rootDirectory.GetEntry(dirIndex, out dirEntry);
                dirEntry.name = newName;
                rootDirectory.SetEntry(dirIndex, dirEntry);
                
                rootDirectory.CommitChanges();
                masterStorage.CommitChanges();
            }
        }

        internal bool ExistsStorage(string name) {
            lock(this) {
                return rootDirectory.Find(name) >= 0;
            }
        }

        /// <summary>
        /// Keeps just enough tiles for size bytes, with multi tiles per page, and frees the rest.
        /// It then records the new last tile and writes the size into the directory entry.
        /// </summary>
        internal void SetStorageSize(Storage storage, int dirIndex, long size, short multi) {
            lock(this) {
                // Cut off unused tiles
                int lastTileNo = Cut(storage.FirstTileNo, size, multi);
                storage.SetLastTileNo(lastTileNo);
                
                if(dirIndex >= 0)
                    rootDirectory.UpdateEntry(dirIndex, storage.FirstTileNo, size);

                rootDirectory.CommitChanges();
                masterStorage.CommitChanges();
            }
        }

        internal void CommitChanges(Storage storage, int firstTileNo, int dirIndex) {
            // In-memory tablespaces or storages write nothing until the cache limit is reached.
            if((inMemory || storage.InMemory) && !IsCacheSizeReached)
                return;
            lock(this) {
                // Find tiles containing temporary storage data
                temporaryTiles.Clear();
                foreach(Tile tile in tiles.Values) {
                    if(tile.firstTileNo == storage.FirstTileNo) {
                        if(tile.tileNo < 0)
                            temporaryTiles.Add(tile);
                        // Modified tiles are written in place only until the first new tile
                        // (tileNo < 0) turns up; any remaining modified tiles wait for the second
                        // loop below.
                        if(temporaryTiles.Count == 0 && tile.Modified) {
                            SaveTile(storage, tile); 
                            tile.Modified = false;
                        }
                    }
                }

                // Add tiles containing temporary storage data to the end of the storage considering the
                // ... application specific size (E.g. HSD, Cluster size)
                if(temporaryTiles.Count > 0) {
                    temporaryTiles.Sort(tileComparer);
                    foreach(Tile tile in temporaryTiles) {
                        // Each new tile is appended after the storage's current last tile. The
                        // last tile is then moved to the final sub-tile of the run, so the next
                        // append chains after it.
                        tile.tileNo = AddTile(storage.FirstTileNo, storage.LastTileNo, tile.multi);
                        storage.SetLastTileNo(tile.tileNo + tile.multi - 1);
                    }
                    // Size is the highest tileIdx + multi among written tiles: tiles at index 0
                    // and 4 with multi 1 give 5, which is 5 * 8192 = 40960 bytes.
                    int size = 0;
                    foreach(Tile tile in tiles.Values) {
                        if(tile.firstTileNo == storage.FirstTileNo && tile.Modified) {
                            SaveTile(storage, tile);
                            tile.Modified = false;
                            if(tile.tileIdx + tile.multi > size)
                                size = tile.tileIdx + tile.multi;
                        }
                    }

                    // Update size in root directory
                    if(temporaryTiles.Count > 0 && dirIndex >= 0)
                        rootDirectory.UpdateEntry(dirIndex, firstTileNo, (int) (size * tileSize));

                    rootDirectory.CommitChanges();
                    masterStorage.CommitChanges();
                    temporaryTiles.Clear();
                }
            }
        }

        /// <summary>
        /// Drops the storage's modified tiles from the cache without writing them and returns their
        /// buffers to the pools; unmodified tiles stay cached.
        /// </summary>
        internal void DiscardChanges(Storage storage) {
            lock(this) {
                temporaryTiles.Clear();
                foreach(Tile tile in tiles.Values) {
                    if(tile.firstTileNo == storage.FirstTileNo && tile.Modified)
                        temporaryTiles.Add(tile);
                }

                foreach(Tile tile in temporaryTiles) {
                    Unchain(tile);
                    tiles.Remove(CalcTileKey(tile));
                    tile.Reset();
                    ReturnTile(tile);
                }
            }
        }

        /// <summary>
        /// Removes every cached tile of the storage; locked tiles leave the cache but are not
        /// pooled, so their holders keep their buffers.
        /// </summary>
        internal void InvalidateStorage(Storage storage) {
            lock(this) {
                temporaryTiles.Clear();
                foreach(Tile tile in tiles.Values) {
                    if(tile.firstTileNo == storage.FirstTileNo)
                        temporaryTiles.Add(tile);
                }

                foreach(Tile tile in temporaryTiles) {
                    Unchain(tile);
                    tiles.Remove(CalcTileKey(tile));

                    if(tile.Locks <= 0) {
                        tile.Reset();
                        ReturnTile(tile);
                    }
                }
            }
        }

        internal Tile LoadTile(Storage storage, int tileIdx, int tileNo, short multi) {
            lock(this) {
                Tile tile = GetUnusedTile(multi);
                tile.tileNo = tileNo;
                // The long cast keeps large offsets correct: tile 300000 times 8192 is
                // 2,457,600,000, beyond int range.
                stream.Seek((long) tileNo * (long) tileSize, SeekOrigin.Begin);
                stream.Read(tile.data, 0, multi * tileSize);

                // Decrypt
                if(storage.Encryption != null) {
                    // Pages per tile when pages are smaller than tiles: 8192 / 2048 = 4. Pages of
                    // a tile or larger count as one.
                    int decryptCount = storage.PageSize >= tileSize? 1: tileSize / storage.PageSize;
                    for(int i = 0; i < decryptCount; i++) {
                        // don't decrypt the first page of the first tile
                        if(tileIdx != 0 || i != 0)
                            storage.Encryption.Decrypt(tile.data, i * storage.PageSize, storage.PageSize);
                    }
                }

                tile.SetId(storage.FirstTileNo, tileIdx);
                // Dictionary.Add throws on a duplicate key, so callers must check the cache first,
                // as FindTile does.
                tiles.Add(CalcTileKey(tile.firstTileNo, tile.tileIdx), tile);
                return tile;
            }
        }

        internal Tile CreateNewTile(Storage storage, int tileIdx) {
            lock(this) {
                Tile tile = GetUnusedTile(TileMulti(storage.PageSize));
                // tileNo -1 marks a tile with no file position yet; CommitChanges finds such tiles
                // by their negative tileNo.
                tile.tileNo = -1;
                tile.SetId(storage.FirstTileNo, tileIdx);
                tiles.Add(CalcTileKey(tile), tile);
                return tile;
            }
        }

        /// <summary>
        /// Follows tileIdx FAT links from firstTileNo: for chain 5→9→12, index 2 gives 12. A chain
        /// that is too short yields a negative value. Index 0 of storages 0 and 1 returns directly.
        /// </summary>
        internal int FindTilePosition(int firstTileNo, int tileIdx) {
            lock(this) {
                if(firstTileNo == 0 && tileIdx == 0)
                    return 0;
                if(firstTileNo == 1 && tileIdx == 0)
                    return 1;
                int idx = firstTileNo;
                for(int fatIdx = 0; fatIdx < tileIdx; fatIdx++) {
                    idx = GetFATEntry(idx);
                    if(idx < 0)
                        break;
                }
                return idx;
            }
        }
        
        internal Tile FindTile(Storage storage, int tileIdx, short multi, bool allowNew) {
            lock(this) {
                // Try to find tile in memory
                Tile tile;
                tiles.TryGetValue(CalcTileKey(storage.FirstTileNo, tileIdx), out tile);
                
                // Try to find tile in storge
                if(tile == null) {
                    int pos = FindTilePosition(storage.FirstTileNo, tileIdx);
                    if(pos >= 0) {
                        tile = LoadTile(storage, tileIdx, pos, multi);
                        tile.SetId(storage.FirstTileNo, tileIdx);
                    }
                }

                // Sort tile in LRU chain
                if(tile != null &&  !object.ReferenceEquals(tile, lastUsedTile)) {
                    tile.Unchain();
                    if(lastUsedTile == null)
                        lastUsedTile = tile;
                    else {
                        lastUsedTile.prior = tile;
                        tile.next = lastUsedTile;
                        lastUsedTile = tile;
                    }
                }

                // Create tile if not found
                if(tile == null)
                    if(allowNew)
                        tile = CreateNewTile(storage, tileIdx);

                return tile;
            }
        }

        // firstTileNo < 0: not in FAT; firstTileNo >= 0: in FAT
        // lastTileNo < 0: last tile calculate from firstTileNo
        // multi: how many tiles
        // return: first tile number of new tiles
        protected int AddTile(int firstTileNo, int lastTileNo, short multi) {
            // Takes a run of multi consecutive tiles from the free list if one exists; otherwise
            // it appends at TileCount. The run is chained after the storage's last tile and ends
            // with -1.
            int idx;

            // Calculate last tile
            int last = lastTileNo;
            // With no last tile given, walks the chain to its end.
            if(last < 0 && firstTileNo >= 0) {
                int next = firstTileNo;
                while(next >= 0) {
                    last = next;
                    next = GetFATEntry(last);
                }
            }
            
            // Find tile with enough free consecutive tiles
            short count = -1;
            int pos = FirstFreeTile;
            int prior = -1;
            // Checks each free-list block for multi consecutive numbers. With multi 3, a free list
            // 7→8→9 succeeds at 7. With 7→8→15, counting stops at 2, prior becomes 8 and the scan
            // continues at 15.
            while(pos >= 0) {
                count = 1;
                int next = pos;
                for( ; count < multi; count++) {
                    next = GetFATEntry(next);
                    if(next != pos+count)
                        break;
                }
                if(count >= multi)
                    break;
                prior = pos + count - 1;    // last tile in the free block
                pos = next;
            }

            // Add tile
            if(count >= multi) {
                idx = pos;
                // Unlinks the run by pointing its predecessor, or the free-list head, past the
                // run's last tile.
                if(prior >= 0)
                    SetFATEntry(prior, GetFATEntry(pos + multi - 1));
                else
                    FirstFreeTile = GetFATEntry(pos + multi - 1);
            }
            else {
                // Is new FAT tile needed?
                if(firstTileNo != 0 && CalcFatTileCount(TileCount + multi) > CalcFatTileCount(TileCount)) {
                    int newFatTile = AddTile(0, masterStorage.LastTileNo, 1);
                    masterStorage.SetLastTileNo(newFatTile);
                }
                idx = TileCount;
                TileCount += multi;
            }

            // Chain
            if(last >= 0)
                SetFATEntry(last, idx);
            for(int i = 0; i < multi-1; i++)
                SetFATEntry(idx + i, idx + i + 1);
            SetFATEntry(idx + multi - 1, -1);
            return idx;
        }

        protected void SaveTile(Storage storage, Tile tile) {
            // Encrypts in place, writes, then decrypts in finally, so the cached buffer is
            // plaintext again even if the write throws.
            stream.Seek((long) tile.tileNo * (long) tileSize, SeekOrigin.Begin);

            // Encrypt
            int encryptCount = storage.PageSize >= tileSize? 1: tileSize / storage.PageSize;
            if(storage.Encryption != null) {
                for(int i = 0; i < encryptCount; i++) {
                    // don't encrypt the first page of the first tile
                    if(tile.tileNo != storage.FirstTileNo || i != 0)
                        storage.Encryption.Encrypt(tile.Data, storage.PageSize * i, storage.PageSize);
                }
            }

            try {
                stream.Write(tile.Data, 0, tile.multi * tileSize);
            }
            finally {
                // Decrypt
                if(storage.Encryption != null) {
                    for(int i = 0; i < encryptCount; i++) {
                        // don't decrypt the first page of the first tile
                        if(tile.tileNo != storage.FirstTileNo || i != 0)
                            storage.Encryption.Decrypt(tile.Data, storage.PageSize * i, storage.PageSize);
                    }
                }
            }
        }

        protected bool IsModified {
            get {
                bool modified = false;
                foreach(Tile tile in tiles.Values) {
                    if(tile.Modified) {
                        modified = true;
                        break;
                    }
                }
                return modified;
            }
        }

        void CheckStorageName(string name) {
            if(name == null || name.Length < 1 || name.Length > 79) {
                throw new TurboDBStorageException("'{0}' is an invalid storage name. Storage names must have at least one "
                    + "and at most 79 characters. The characters must be valid file name "
                    + "characters under Windows and exist in code page 1252.",
                    null, name);
            }
        }

        /// <summary>
        /// FAT tiles needed for tileCount entries after the 1024-byte header: with 8192-byte tiles,
        /// 1792 tiles fit in one FAT tile, and 1793 need two.
        /// </summary>
        int CalcFatTileCount(int tileCount) {return (tileCount * 4 + headerSize-1) / tileSize + 1;}

        #region Master page helper functions

        int TileCount {
            get {
                masterPage.LoadPage(0);
                return masterPage.GetInt32(tileCountOffset);
            }
            set {
                masterPage.LoadPage(0);
                masterPage.SetInt32(tileCountOffset, value);
            }
        }

        int FirstFreeTile {
            get {
                masterPage.LoadPage(0);
                return masterPage.GetInt32(firstFreeTileOffset);
            }
            set {
                masterPage.LoadPage(0);
                masterPage.SetInt32(firstFreeTileOffset, value);
            }
        }

        /// <summary>
        /// The entry for tile 2000 lies at byte 1024 + 8000 = 9024 of the master storage, which is
        /// page 1, offset 832.
        /// </summary>
        int GetFATEntry(int tileNo) {
            int fatPos = headerSize + tileNo * 4;
            masterPage.LoadPage(fatPos / tileSize);
            return masterPage.GetInt32(fatPos % tileSize);
        }       

        void SetFATEntry(int tileNo, int nextTileNo) {
            int fatPos = headerSize + tileNo * 4;
            masterPage.LoadPage(fatPos / tileSize, false);
            masterPage.SetInt32(fatPos % tileSize, nextTileNo);
        }

        #endregion

        #region Tile Cache

        /// <summary>
        /// Starts at the least recently used tile and walks toward newer ones. It frees up to one
        /// fifth of cached plus pooled tiles, skipping locked or modified ones: 100 cached and 25
        /// pooled give 25.
        /// </summary>
        void Shrink() {
            Tile tile = lastUsedTile;
            while(tile != null && tile.next != null)
                tile = tile.next;

            // Remove 20% of tiles
            int count = tiles.Count;
            foreach(Queue<Tile> queue in unusedTiles)
                if(queue != null)
                    count += queue.Count;
            count /= 5;

            while(count > 0 && tile != null) {
                if(tile.Locks <= 0 && !tile.Modified) {
                    tiles.Remove(CalcTileKey(tile));
                    // prior is read before Unchain, which detaches the tile from its neighbours.
                    Tile next = tile.prior;
                    Unchain(tile);
                    tile.Reset();
                    ReturnTile(tile);
                    tile = next;
                    count--;
                }
                else
                    tile = tile.prior;
            }
        }

        void Unchain(Tile tile) {
            if(object.ReferenceEquals(tile, lastUsedTile))
                lastUsedTile = tile.next;
            tile.Unchain();
        }

        Tile GetUnusedTile(short multi) {
            int unusedTileIdx = multi - 1;

            if(unusedTiles[unusedTileIdx] == null)
                unusedTiles[unusedTileIdx] = new Queue<Tile>();

            // Shrink runs only when this pool is empty and the memory limit has been reached; a
            // new buffer is allocated only if the pool is still empty.
            if(unusedTiles[unusedTileIdx].Count <= 0 && memorySize >= memoryLimit)
                Shrink();
            if(unusedTiles[unusedTileIdx].Count <= 0) {
                unusedTiles[unusedTileIdx].Enqueue(new Tile(tileSize, multi));
                memorySize += (long) multi * tileSize;
            }
            return unusedTiles[unusedTileIdx].Dequeue();
        }

        void ReturnTile(Tile tile) {
            int unusedTileIdx = tile.multi - 1;
            // The queue always exists because the tile's buffer came from GetUnusedTile for the
            // same multi.
            unusedTiles[unusedTileIdx].Enqueue(tile);
        }

        #endregion

        #region Helper functions

        long CalcTileKey(int firstTileNo, int tileIdx) {
            // Puts firstTileNo in the upper 32 bits and tileIdx in the lower ones: (5, 3) gives 5
            // * 2^32 + 3.
            return ((long) firstTileNo << maxTilesPerPage) + tileIdx;
        }

        long CalcTileKey(Tile tile) {
            return CalcTileKey(tile.firstTileNo, tile.tileIdx);
        }

        // Cut unused FAT entries from a storage. Return index of last FAT entry of the storage
        int Cut(int firstTileNo, long size, short multi) {
            // Pages needed for size, rounded up: 20000 bytes with multi 1 and 8192-byte tiles
            // gives 3, so cached tiles at index 3 or higher are dropped.
            int newLastTile = (int) ((size + multi * tileSize - 1) / (multi*tileSize));

            // Drop unused tiles
            temporaryTiles.Clear();
            foreach(Tile tile in tiles.Values) {
                if(tile.firstTileNo == firstTileNo && tile.tileIdx >= newLastTile) {
                    // A locked tile in the cut region throws only when ChecksActive is set;
                    // otherwise it leaves the cache without being pooled.
                    if(PageManager.ChecksActive  && tile.Locks > 0)
                        throw new TurboDBException("The database object is still in use. Check that all commands and readers accessing it have been disposed.");
                    temporaryTiles.Add(tile);
                }
            }
            foreach(Tile tile in temporaryTiles) {
                Unchain(tile);
                tiles.Remove(CalcTileKey(firstTileNo, tile.tileIdx));
                if(tile.Locks <= 0) {
                    tile.Reset();
                    ReturnTile(tile);
                }
            }

            // Find FAT entry of last used tile 
            int lastTileNo = -1;

            long calcSize = 0;
            int fatNo = firstTileNo;
            // Keeps tiles until size is covered: for 20000 bytes, three tiles are kept (8192,
            // 16384, 24576). lastTileNo is the third tile, and fatNo is the first tile to release.
            do {
                if(calcSize >= size)
                    break;
                lastTileNo = fatNo;
                calcSize += tileSize;

                fatNo = GetFATEntry(fatNo);
            } while(fatNo >= 0);

            // Ends the kept chain and attaches the released tiles to the tail of the free list,
            // walking to that tail first.
            if(fatNo >= 0) {
                // Chain free tiles to unused tile if there are any
                if(lastTileNo >= 0)
                    SetFATEntry(lastTileNo, -1);
                if(FirstFreeTile < 0)
                    FirstFreeTile = fatNo;
                else {
                    int nextNo = FirstFreeTile;
                    int nextNext = GetFATEntry(nextNo);
                    while(nextNext >= 0) {
                        nextNo = nextNext;
                        nextNext = GetFATEntry(nextNo);
                    }
                    SetFATEntry(nextNo, fatNo);
                }
            }
            else {
                while(calcSize < size) {
                }
            }

            // Returns -1 when size is 0, since no tile is kept.
            return lastTileNo;
        }

        #endregion
    }
    #endregion
}
