using System;
using Fenviria.Utilities;
namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Implementation of a B-tree as described by D.E. Knuth in TAOCP.
	/// </summary>
	internal class BTree : IndexTree	{

		#region Properties

		/// <summary>Data used to identify B-tree files</summary>
		private const int tdbIndexTag = 15021999;

		/// <summary>CompareEvent aggregator</summary>
		override internal event ValueCompareEvent CompareEvent {
			// Lock-free combine: the combine is retried until no other thread has replaced the
			// handler in between.
			add {
				ValueCompareEvent oldHandler, newHandler;
				do {
					oldHandler = compareHandler;
					newHandler = System.Delegate.Combine(oldHandler, value) as ValueCompareEvent;
				} while (System.Threading.Interlocked.CompareExchange<ValueCompareEvent>(ref compareHandler, (ValueCompareEvent)newHandler, oldHandler) != oldHandler);
			} remove {
				ValueCompareEvent oldHandler, newHandler;
				do {
					oldHandler = compareHandler;
					newHandler = System.Delegate.Remove(oldHandler, value) as ValueCompareEvent;
				} while (System.Threading.Interlocked.CompareExchange<ValueCompareEvent>(ref compareHandler, (ValueCompareEvent)newHandler, oldHandler) != oldHandler);
			}
		}

		/// <summary>The size of a page reference</summary>
		private const int pageRefSize = 4;
		/// <summary>The size of an item count</summary>
		private const int itemCountSize = 2;

		#region Header page structure

		internal static int UserDataOffset { 
			get {return 30;} 
		}

		/// <summary>Retrieves the count of used pages</summary>
		internal static int GetPageCount(PageSite headerPage) {
			return headerPage.GetInt32(16);
		}

		#endregion Header page structure

		#endregion Properties

		#region Methods

		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <param name="storage">The <see cref="Storage"/> the index works on.</param>
		internal BTree(Storage storage, int pageSize) {
			headerPage = new PageSite(storage);
			this.pageSize = pageSize;
		}

		/// <summary>Sets the 'compareParameter' value through which another value is passed to the 'CompareEvent'.
		/// </summary>
		/// <param name="compareParameter">The value which caller wants to get back in the 'CompareEvent' method.</param>
		internal void SetCompareParameter(object compareParameter) {
			this.compareParameter = compareParameter;
		}

		/// <summary>Creates a new B-tree with values of the given size.</summary>
		internal void Create(short valueSize) {
			dataOffset = 6;
			this.valueSize = valueSize;
			itemSize = (short)(this.valueSize + pageRefSize);
			//Init header page
			headerPage.InitPage(0);				//initialize file header page
			headerPage.SetInt32(0, tdbIndexTag);	//Store turbo db tag
			headerPage.SetInt16(4, (short)5);	//Store turbo db header version
			headerPage.SetInt32(6, pageSize);
			headerPage.SetInt16(10, this.valueSize);
			headerPage.SetInt16(12, itemSize);
			headerPage.SetInt16(14, (short)0);	//Set tree height to 0
			headerPage.SetInt32(16, 0);			//No pages
			headerPage.SetInt16(20, CalcOrder());
			headerPage.SetInt16(22, CalcMaxItemCount());
			headerPage.SetInt32(24, 0);			//No free pages
		}
		/// <summary>Opens the existing B-tree.</summary>
		internal void Open() {
			dataOffset = 6;
			//Read header
			headerPage.LoadPage(0);
			try {
				// On any failure the header is unloaded and pages stays null, so IsOpen reports
				// false, and the exception is rethrown.
				int sign = headerPage.GetInt32(0);	//No turbo db tag?
				if( tdbIndexTag != sign )
					throw new System.Exception("Index is not a valid TurboDB index.");
				//Check version
				short version = headerPage.GetInt16(4);
				if( version != 5 )
					throw new System.Exception("Index has not the correct version.");
				//Read header
				pageSize = headerPage.GetInt32(6);
				valueSize = headerPage.GetInt16(10);
				itemSize = headerPage.GetInt16(12);

				order = headerPage.GetInt16(20);
				maxItemCount = headerPage.GetInt16(22);
				//Init pages
				pages = new PageSite[25];

			} catch (Exception) {
				pages = null;
				headerPage.UnloadPage();
				throw;
			}
		}
		/// <summary>Closes the B-tree file.</summary>
		internal void Close() {
			int i;
			if (pages != null) { 
				for (i = 0; i < pages.Length; i++) {
					if (pages[i] != null) {
						pages[i].Dispose();
					}
				}
				pages = null;

			}
			if (tempPage != null) {
				tempPage.Dispose();
				tempPage = null;
			}
			headerPage.UnloadPage();
		}

		/// <summary>Removes all values form the graph in memory without writing them to disk.</summary>
		override internal void Empty() {//Empty in memory graph
			// This only resets the header counters and shrinks the storage to the header page.
			headerPage.LoadPage(0);
			headerPage.SetInt16(14, (short) 0);	//Set tree height to 0
			headerPage.SetInt32(16, 0);			//No page
			headerPage.SetInt32(24, 0);			//No free pages
			// The cached pages hold their tiles, which the shrinking below frees.
			foreach (PageSite page in pages)
				if (page != null) page.UnloadPage();
			//Shrink storage
			headerPage.SetStorageSize(pageSize);
		}
		/// <summary>Gets a value indicating whether or not there is an open B-tree file.</summary>
		public bool IsOpen {
			get { return pages != null;}
		}
		/// <summary>Gets the height of the B-tree.</summary>
		internal short TreeHeight {
			get {
				headerPage.LoadPage(0);
				return headerPage.GetInt16(14);
			}
		}
		/// <summary>Gets the pages used by the tree.</summary>
		internal int PageCount {
			get {
				headerPage.LoadPage(0);
				return headerPage.GetInt32(16);			
			}
		}
		/// <summary>Gets the max items a tree page holds.</summary>
		internal int MaxItemCountPerPage {
			get{return maxItemCount;}
		}
		/// <summary>Gets the order of the Btree.</summary>
		internal int Order {
			get {return order;}
		}
		/// <summary>Gets the size of a tree page in byte.</summary>
		internal int PageSize {
			get {return pageSize;}
		}

		/// <summary>Statistics query for number of page loads.</summary>
		internal long PageLoads {
			get {return pageLoads;}
			// Any assigned value only resets the counter to zero.
			set { pageLoads = 0; }
		}
		/// <summary>Statistics query for average page occupation.</summary>
		internal double PageOccupation {
			get {
				double sum = 0;

				// Page 1, the root, is left out, because it alone may hold fewer than order items.
				// For a page, 0.5 + (count - order) / maxItemCount equals count / maxItemCount.
				// Example: order 42 and 63 items give 0.5 + 21 / 84 = 0.75.
				for (int i = 2; i <= PageCount; i++) {
					PageSite page = GetPage(1, i);
					double temp = GetItemCount(page) - order;
					sum += 0.5 + temp / maxItemCount;
				}
				sum = sum / (PageCount - 1);
				return sum;
			}
		}

		/// <summary>Gets the first value in the index order.
		/// The value is written to the 'val' parameter.</summary>
		/// <returns>True, if a first value exists; false, if not.</returns>
		override internal bool FindFirstValue(byte[] val) {
			bool found = false;
			if (TreeHeight > 0) {
				short height = 1;
				found = FindLeftmostItem(1, ref height);
				if (found) 
					GetValue(pages[height - 1], 0, val);				
			}
			return found;
		}
		/// <summary>Gets the last value in the index order.
		/// The value is written to the 'val' parameter.</summary>
		/// <returns>True, if a last value exists; false, if not.</returns>
		override internal bool FindLastValue(byte[] val) {
			bool found = false;
			if (TreeHeight > 0) {
				short height = 1;
				const int pageNo = 1;
				found = FindLastValue(height, pageNo, val);
			}
			return found;
		}
		override internal bool FindNextValue(byte[] val, byte[] nextVal) {
			bool found = false;
			if (TreeHeight > 0) {
				short height, itemIdx;
				bool exact = FindItem(val, out height, out itemIdx);			
				if (!exact && itemIdx < GetItemCount(pages[height - 1]))
					found = true;
				else
					found = FindNextItem(ref height, ref itemIdx);
				if (found) 
					GetValue(pages[height - 1], itemIdx, nextVal);
			}
			return found;
		}

		override internal bool FindPriorValue(byte[] val, byte[] priorVal) {
			bool found = false;
			short height, itemIdx;
			if (TreeHeight > 0 && FindItem(val, out height, out itemIdx)) {
				int succNo = GetPredPageNo(pages[height - 1], itemIdx);
				if (succNo <= 0) {
					if (itemIdx - 1 >= 0) {
						GetValue(pages[height - 1], (short)(itemIdx - 1), priorVal);
						found = true;
						return found;
					}
					// Without a left child and with no earlier item in the page, the predecessor
					// is the nearest ancestor item whose right child lies on the path.
					while (height > 1) {
						succNo = pages[height - 1].PageNo;
						height--;
						itemIdx = FindItemBySuccNo(succNo, pages[height - 1]);
						if (itemIdx >= 0) {
							GetValue(pages[height - 1], itemIdx, priorVal);
							found = true;
							return found;
						}
					}
				} else {
					// With a left child, the predecessor is the last value of that subtree.
					FindLastValue(
						(short)(height + 1), 
						succNo, 
						priorVal);
					found = true;
				}
			}
			return found;
		}
		/// <summary>Gets the value in the index equal to value (=) or the
		/// value next to value (>=), if value does not exist in the index.</summary>
		/// <param name="val">The value to be searched in the index.</param>
		/// <param name="foundVal">The found value in the index.</param>
		/// <returns>True, if a value is found. False, otherwise.</returns>
		override internal bool FindValue(byte[] val, byte[] foundVal) {
			bool found = false;	
			if (TreeHeight > 0) {
				short height, itemIdx;
				found = FindItem(val, out height, out itemIdx);
				//The current value in 'val', 'height' and 'itemIdx' is <= 'val'
				if (!found && itemIdx >= GetItemCount(pages[height - 1])) {	
					//But if current value is less than 'val', load the next value
					found = FindNextItem(ref height, ref itemIdx);
				}
				else
					found = true;
				if (found) 
					GetValue(pages[height - 1], itemIdx, foundVal);			
			}
			return found;			
		}
		/// <summary>Gets the value in the index equal to value (=). The equal value is written for 
		/// binary comparison purpose to 'foundVal'. Unlike 'FindValue', no greate or less value is set to 'foundVal'.</summary>
		/// <param name="val">The value to be searched in the index.</param>
		/// <param name="foundVal">The found value in the index.</param>
		/// <returns>True, if such a value is found. False, otherwise.</returns>
		override
			internal bool FindValueExact(byte[] val, byte[] foundVal) {
			bool found = false;	
			if (TreeHeight > 0) {
				short height, itemIdx;
				found = FindItem(val, out height, out itemIdx);
				if (found) 
					GetValue(pages[height - 1], itemIdx, foundVal);			
			}
			return found;			
		}

		override
			internal int FindKeyExact4(byte[] val, byte[] buffer) {
			
			int foundRecordNo = 0;	
			if (TreeHeight > 0) {
				//Hold original key
				int key = Buffers.GetInt32(val, 0);
				Buffers.SetInt32(val, 0, 0);
				try {
					short height, itemIdx;
					bool result = FindItem(val, out height, out itemIdx);
					//The current value in 'val', 'height' and 'itemIdx' is <= 'val'
					if (!result && (itemIdx < GetItemCount(pages[height - 1]) || FindNextItem(ref height, ref itemIdx))) {	
						//But if current value is less than 'val', load the next value
						Buffers.SetInt32(val, 0,
						Buffers.GetInt32(pages[height - 1].Data, pages[height - 1].TileOffset + dataOffset + pageRefSize + itemIdx * itemSize));
						if (compareHandler(val, 0, pages[height - 1].Data, pages[height - 1].TileOffset + dataOffset + pageRefSize + itemIdx * itemSize, 
							compareParameter) == 0) 
							result = true;
					}
					if (result) {
						GetValue(pages[height - 1], itemIdx, buffer);			
						foundRecordNo = Buffers.GetInt32(buffer, 0);
					}
				} finally {
					Buffers.SetInt32(val, 0, key);
				}
			}
			return foundRecordNo;			

		}


		/// <summary>Checks whether a key is contained within the index.</summary>
		/// <param name="val">The key to check.</param>
		/// <returns>True, if the key is contained; False, if not.</returns>
		override internal bool ContainsKey(byte[] val) {	
			bool found = false;	
			if (TreeHeight > 0) {
				// This overwrites the first four bytes of the caller's val and does not
				// restore them.
				Buffers.SetInt32(val, 0, 0);
				short height, itemIdx;
				found = FindItem(val, out height, out itemIdx);
				if (!found && (itemIdx < GetItemCount(pages[height - 1]) || FindNextItem(ref height, ref itemIdx))) {
					Buffers.SetInt32(val, 0,
						Buffers.GetInt32(pages[height - 1].Data, pages[height - 1].TileOffset + dataOffset + pageRefSize + itemIdx * itemSize));
					if (compareHandler(pages[height - 1].Data, 
							pages[height - 1].TileOffset + dataOffset + pageRefSize + itemIdx * itemSize, 
							val, 0, 
							compareParameter) == 0)
						found = true;
				}
			}
			return found;			
		}

		/// <summary>Checks whether a value is contained within the index.</summary>
		/// <param name="val">The value to check.</param>
		/// <returns>True, if the value is contained; False, if not.</returns>
		override internal bool ContainsValue(byte[] val) {
			bool found = false;	
			if (TreeHeight > 0) {
				short height, itemIdx;
				found = FindItem(val, out height, out itemIdx);
			}
			return found;
		}

		/// <summary>Deletes a value from the index.</summary>
		/// <param name="val">The value to delete from the index.</param>
		/// <returns>True, if the value was deleted; False, if not.</returns>
		override internal bool DeleteValue(byte[] val) {
			bool done = false;
			short height, itemIdx;
			if (TreeHeight > 0 && FindItem(val, out height, out itemIdx)) {
				done = DeleteItem(pages[height - 1], val, 0, height);
			}
			return done;			
		}
		
		/// <summary>Inserts a value into the index.</summary>
		/// <param name="val">The value to insert into the index.</param>
		/// <returns>True, if the value was inserted; False, if not.</returns>
		override internal bool InsertValue(byte[] val) {
			bool done = false;
			if (TreeHeight == 0) {
				// An empty tree gets its root page here. Because the header starts with 0 pages,
				// this is always page 1.
				pages[0] = GetFreePage();
				SetTreeHeight(1);
			}
			short height, itemIdx;
			// Duplicates are rejected. When the value is absent, FindItem leaves pages[height - 1]
			// on the leaf where it belongs.
			if (!FindItem(val, out height, out itemIdx)) {		//not already in Btree?
				done = InsertItem(pages[height - 1], val, 0, height);
			}
			return done;
		}
		
		/// <summary>Changes the value within the index.</summary>
		/// <param name="prevVal">The value to be changed.</param>
		/// <param name="newVal">The value to write to replace 'prevVal'.</param>
		/// <returns>True, if the 'prevVal' was changed; False, if 'prevVal' was not found.</returns>
		override internal bool ReplaceValue(byte[] prevVal, byte[] newVal) {
			bool foundVal;
			if (TreeHeight > 0) {
				short height, itemIdx;
				foundVal = FindItem(prevVal, out height, out itemIdx);
				if (foundVal) {
					//Put newVal directly into page
					SetValue(pages[height - 1], itemIdx, newVal);
				}
			} else {
				foundVal = false;
			}
			return foundVal;
		}
		Fenviria.TurboDBManaged.ValueCompareEvent compareHandler;
		//Management
		private PageSite headerPage;
		object compareParameter;
		short dataOffset, itemSize, valueSize;
		int pageSize;
		short maxItemCount;
		short order;
		/// <summary>
		/// This holds one cached page per tree level, indexed by height - 1, so a descent leaves
		/// the whole path loaded. Open sizes it for 25 levels.
		/// </summary>
		PageSite[] pages;
		PageSite tempPage;
		long pageLoads;

		/// <summary>Sets the total count of used pages.</summary>
		/// <param name="pageCount">The new page count.</param>
		private void SetPageCount(int pageCount) {
			headerPage.SetInt32(16, pageCount);
		}
		/// <summary>Sets the height of the B-tree.</summary>
		private void SetTreeHeight(short treeHeight) {
			headerPage.SetInt16(14, treeHeight);
		}

		/// <summary>Deletes a specific item.</summary>
		/// <param name="page">The current page.</param>
		/// <param name="val">The item to delete.</param>
		/// <param name="pageRefNo">The first page of the (sub) tree containing val.</param>
		/// <param name="height">The height of the (sub) tree with root page.</param>
		/// <returns>True if successful.</returns>
		private bool DeleteItem(PageSite page, byte[] val, short pageRefNo, short height) {
			bool done = false;
			short itemIdx;
			if (FindItem(val, page, out itemIdx)) {					//item found in page?
				if (IsLeafPage(page)) {					//page is leaf page?
					DoDeleteItem(page, itemIdx);
					done = true;
				} else {								//not leaf page
					// An item in a branch page is replaced by its in-order successor, the leftmost
					// value of its right subtree. That value is then deleted from its leaf, and
					// underflow handling continues on the leaf.
					int predPageNo = GetPredPageNo(page, (short)(itemIdx + 1));
					if (predPageNo > 0) {				//delete inside branch page
						height++;
						//search direct succ
						FindLeftmostItem(predPageNo, ref height);
						//copy succ value to val
						GetValue(pages[height - 1], 0, val);
						//copy val to current page
						PageSite succPage = pages[TreeHeight - 1];
						SetValue(page, itemIdx, val);
						//delete succ element in succ page
						DoDeleteItem(succPage, 0);
						//work on succ page
						page = succPage;
						height = TreeHeight;
						done = true;
					} else {							//last element
						DoDeleteItem(page, itemIdx);
						done = true;
					}
				}				
				//Deal with underflow
				short count = GetItemCount(page);
				if (count < order && height > 1) {
					PageSite predPage = pages[height - 2];
					// idx >= 0 means page is the right child of parent item idx, so a left
					// neighbour exists.
					short idx = FindItemBySuccNo(page.PageNo, predPage);
					//work with left neighbor
					if (idx >= 0) {
						PageSite fromPage = page;
						int predPageNo = GetPredPageNo(predPage, idx);
						PageSite toPage = GetTempPage(predPageNo);
						bool more = (GetItemCount(toPage) + GetItemCount(fromPage) >= maxItemCount);
						if (more) {
							//move item pred[idx] into page;
							short ridx = (short)(GetItemCount(toPage) - 1);
							int oldPredNo = GetSuccPageNo(toPage, ridx);
							int oldSuccNo = GetPredPageNo(fromPage, 0);
							SetPredPageNo(fromPage, 0, oldPredNo);
							GetValue(predPage, idx, val);
							DoInsertItem(fromPage, 0, val, oldSuccNo);
							GetValue(toPage, ridx, val);
							SetValue(predPage, idx, val);
							DoDeleteItem(toPage, ridx);							
							done = true;
						} else {//merge page with toPage
							GetValue(predPage, idx, val);
							int oldSuccNo = GetPredPageNo(fromPage, 0);
							DoInsertItem(toPage, GetItemCount(toPage), val, oldSuccNo);
							JoinPages(toPage, fromPage);
							AddFreePage(fromPage);
							SetPredPageNo(predPage, (short)(idx + 1), 0);
							done = DeleteItem(predPage, val, 0, (short)(height - 1));
						}
					} else {//work with right neighbor
						idx = 0;
						PageSite toPage = page;
						int predPageNo = GetPredPageNo(predPage, (short)(idx + 1));
						PageSite fromPage = GetTempPage(predPageNo);
						bool more = (GetItemCount(toPage) + GetItemCount(fromPage) >= maxItemCount);
						if (more) {
							//move item pred[idx] into page
							short ridx = (short)(GetItemCount(toPage) - 1);
							int oldPredNo = GetSuccPageNo(fromPage, 0);
							int oldSuccNo = GetPredPageNo(fromPage, 0);
							SetPredPageNo(fromPage, 0, oldPredNo);
							GetValue(predPage, idx, val);
							DoInsertItem(toPage, (short)(ridx + 1), val, oldSuccNo);
							GetValue(fromPage, 0, val);
							SetValue(predPage, 0, val);
							DoDeleteItem(fromPage, 0);
							done = true;
						} else {//merge page with right neighbor
							GetValue(predPage, idx, val);
							int oldPredNo = GetPredPageNo(fromPage, 0);
							DoInsertItem(toPage, GetItemCount(toPage), val, oldPredNo);
							JoinPages(toPage, fromPage);
							AddFreePage(fromPage);
							SetPredPageNo(predPage, (short)(idx + 1), 0);
							done = DeleteItem(predPage, val, 0, (short)(height - 1));
						}				
					}
				}
				//delete root 
				if ((count == 0) && (height == 1)) {
					int predPageNo = GetPredPageNo(page, 0);
					if (predPageNo > 0) {
						PageSite fromPage = GetTempPage(predPageNo);
						CopyPageData(fromPage, page);
						AddFreePage(fromPage);
						SetTreeHeight((short)(TreeHeight - 1));
					}
				}
			}			
			return done;
		}
		/// <summary>Finds an item within a (sub) tree.</summary>
		/// <param name="val">The item to find within the tree.</param>
		/// <param name="height">The height of the (sub) tree including the root page.</param>
		/// <param name="itemIdx">The found item's index.</param>
		/// <returns>True, if the item was found.</returns>
		private bool FindItem(byte[] val, out short height, out short itemIdx)	{
			height = 1;
			bool found;
			int pageNo = 1;		//start at root
			do {
				found = FindItem(val, GetPage(height, pageNo), out itemIdx);
				if (found)
					break;
				pageNo = GetPredPageNo(pages[height - 1], itemIdx);
				if (pageNo > 0) 
					++height;
			} while (pageNo > 0);							
			return found;
		}
		/// <summary>Finds an item within a page.</summary>
		/// <param name="val">The item to find within the page.</param>
		/// <param name="page">The page.</param>
		/// <param name="itemIdx">The found item's index.</param>
		/// <returns>True, if the item was found.</returns>
		private bool FindItem(byte[] val, PageSite page, out short itemIdx) {
			bool found = false;
			int diff;
			short left = 0;
			short right = GetItemCount(page);
			if (right == 0) {
				itemIdx = 0;
			} else {
				do {
					// The compare handler must return exactly -1, 0 or 1. Only those three cases
					// move the search bounds.
					itemIdx = (short)((left + right) / 2);

					diff = compareHandler(page.Data, page.TileOffset + dataOffset + pageRefSize + itemIdx * itemSize, 
								val, 
								0, 
								compareParameter);
					switch (diff) {
						case -1: left = (short) (itemIdx + 1); break;
						case 0: found = true; break;
						case 1: right = itemIdx; break;
					}
				} while (! found && right > left);
				// When the value is not found, itemIdx ends as the insertion position: the index
				// of the first stored item greater than val, or the item count if all are smaller.
				// Callers use it both as an insert index and as a child index through
				// GetPredPageNo.
				if (diff < 0)
					itemIdx = (short) (itemIdx + 1);
			}
			return found;
		}
		/// <summary>Finds the index of an item within a page given the page number stored with the items direct predecessor item.</summary>
		/// <param name="pageNo">The page number.</param>
		/// <param name="page">The page.</param>
		/// <returns>The item's index if found; -1, otherwise.</returns>
		private short FindItemByPredNo(int pageNo, PageSite page) {
			short itemIdx = -1;
			for (short i = 0; i < GetItemCount(page); i++) {
				int predPageNo = GetPredPageNo(page, i);
				if (predPageNo == pageNo) {
					itemIdx = i;
					break;
				}
			}
			return itemIdx;
		}
		/// <summary>Finds the direct (i.e. smallest) successor of the current item.</summary>
		/// <param name="height">The height of the (sub) tree containing the current item.</param>
		/// <param name="itemIdx">The index of the current item.</param>
		/// <returns>True, if a successor item was found.</returns>
		private bool FindNextItem(ref short height, ref short itemIdx) {
			bool found = false;
			if (height < TreeHeight) {
				int pageNo = GetSuccPageNo(pages[height - 1], itemIdx);
				++height;
				FindLeftmostItem(pageNo, ref height);
				itemIdx = 0;
				found = true;
			} else {
				if (itemIdx < GetItemCount(pages[height - 1]) - 1) {
					itemIdx = (short)(itemIdx + 1);
					found = true;
				} else {
					int pageNo = pages[height - 1].PageNo;
					// At the end of a leaf, the next value is the nearest ancestor item whose left
					// child lies on the path. Climbing past the root without one means val was the
					// last value.
					while (height > 1) {
						height--;
						itemIdx = FindItemByPredNo(pageNo, pages[height - 1]);
						if (itemIdx >= 0) {
							found = true;
							break;
						}
						pageNo = pages[height - 1].PageNo;
					}
				} 
			}
			return found;
		}
		/// <summary>Finds the index of an item within a page given the page number that is stored within the item.</summary>
		/// <param name="pageNo">The page number.</param>
		/// <param name="page">The page.</param>
		/// <returns>The index of the item, if found. Otherwise, -1 is returned.</returns>
		private short FindItemBySuccNo(int pageNo, PageSite page) {
			short itemIdx = -1;
			for (short i = 0; i < GetItemCount(page); i++) {
				int succPageNo = GetSuccPageNo(page, i);
				if (succPageNo == pageNo) {
					itemIdx = i;
					break;
				}
			}
			return itemIdx;
		}

		/// <summary>Retrieves the count of items held in a specific page.</summary>
		/// <param name="page">The page to retrieve the item count from.</param>
		/// <returns>The count of items that are held in the page.</returns>
		private short GetItemCount(PageSite page) {
			return page.GetInt16(4);
		}

		/// <summary>Deletes an item from a specific page.</summary>
		/// <param name="page">The page to delete the item from.</param>
		/// <param name="itemIdx">The item's index within page.</param>
		private void DoDeleteItem(PageSite page, short itemIdx) {
			short itemCount = GetItemCount(page);
			if (itemCount > 0) {
				if (itemIdx < itemCount - 1) {
					int from = dataOffset + (itemIdx + 1) * itemSize;
					int to = dataOffset + itemIdx * itemSize;
					int size = (itemCount - (itemIdx + 1)) * itemSize;
					page.MoveBytes(from, to, size);
				}
				--itemCount;
				SetItemCount(page, itemCount);
			}
		}

		/// <summary>Inserts an item into a specific page.</summary>
		/// <param name="page">The page to insert the item into.</param>
		/// <param name="itemIdx">The item's index within page.</param>
		/// <param name="val">The item to insert.</param>
		/// <param name="pageRefNo">The item's predecessor page number.</param>
		private void DoInsertItem(PageSite page, short itemIdx, byte[] val, int pageRefNo) {
			int itemCount = GetItemCount(page);
			if (itemCount > 0 && itemIdx <= itemCount - 1) {
				int from = dataOffset + itemIdx * itemSize;
				int to = dataOffset + (itemIdx + 1) * itemSize;
				int size = (itemCount - itemIdx) * itemSize;
				page.MoveBytes(from, to, size);
			}
			SetValue(page, itemIdx, val);
			// The new item's own reference is its right child. The caller passes the page that
			// holds the keys greater than val.
			SetPredPageNo(page, (short)(itemIdx + 1), pageRefNo);
			++itemCount;
			SetItemCount(page, (short)itemCount);
		}

		/// <summary>Inserts an item into a (sub) tree.</summary>
		/// <param name="page">The page to insert the item into.</param>
		/// <param name="val">The item to insert.</param>
		/// <param name="pageRefNo">The item's predecessor page number.</param>
		/// <param name="height">The (sub) tree's height.</param>
		/// <returns>True, if the the item has been successfully inserted.</returns>
		private bool InsertItem(PageSite page, byte[] val, int pageRefNo, short height) {
			bool done = false;
			short itemIdx;
			//item already in Btree?
			if (!FindItem(val, page, out itemIdx)) {
				//no overflow?												
				if (GetItemCount(page) < maxItemCount) {
					DoInsertItem(page, itemIdx, val, pageRefNo);
					done = true;
				} else {													//overflow
					PageSite newPage = GetFreePage();
					// After the split both pages hold order items. The new value goes into the
					// proper half, and then the median (page's last item or newPage's first item)
					// is taken out to be promoted. That item's right child becomes newPage's
					// leading reference.
					SplitPage(page, newPage);
					if (itemIdx <= order) {
						DoInsertItem(page, itemIdx, val, pageRefNo);		//push value into page
						GetValue(page, order, val);						//pop last value from page
						pageRefNo = GetPredPageNo(page, (short)(order + 1));
						DoDeleteItem(page, order);						
					} else {
						DoInsertItem(newPage, (short)(itemIdx - order), val, pageRefNo);			//push value into newPage
						GetValue(newPage, 0, val);						//pop first value from new page
						pageRefNo = GetPredPageNo(newPage, 1);
						DoDeleteItem(newPage, 0);						
					}
					SetPredPageNo(newPage, 0, pageRefNo);
					PageSite predPage = null;
					//promote last value in page
					if (height > 1) {									//parent page exists?
						predPage = pages[height - 2];	
					} else {										//no parent page exists
						predPage = page;	//page is root page
						//reuse current leaf page
						PageSite tempPage = GetFreePage();
						CopyPageData(predPage, tempPage);
						ClearPage(predPage);
						SetPredPageNo(predPage, 0, tempPage.PageNo);
						SetTreeHeight((short)(TreeHeight + 1));
						tempPage.Dispose();
					}
					pageRefNo = newPage.PageNo;
					newPage.Dispose();
					//insert value into parent page
					done = InsertItem(predPage, val, pageRefNo, (short)(height - 1));
				}
			}
			return done;
		}

		/// <summary>Sets the amount of used items within a specified page.</summary>
		/// <param name="page">The page to store the value.</param>
		/// <param name="itemCount">The value to store.</param>
		private void SetItemCount(PageSite page, short itemCount) {
			page.SetInt16(4, itemCount);
		}

		/// <summary>Resets the page header information in desired page.</summary>
		/// <param name="page">The page to reset.</param>
		private void ClearPage(PageSite page) {
			SetPredPageNo(page, 0, 0);
			SetItemCount(page, 0);
		}

		/// <summary>Creates a copy of the data held in one page.</summary>
		/// <param name="fromPage">The page to copy from.</param>
		/// <param name="toPage">The page to copy to.</param>
		private void CopyPageData(PageSite fromPage, PageSite toPage) {
			PageSite.CopyBytes(fromPage, 0, toPage, 0, pageSize);
		}

		/// <summary>Creates a new page and returns a PageSite object wrapping it.</summary>
		/// <returns>Returns a PageSite wrapping the new page.</returns>
		private PageSite CreatePage() {
			//Increment page count
			SetPageCount(PageCount + 1);
			//Allocate page
			PageSite page = headerPage.CreateSibling();
			page.InitPage(PageCount);
			return page;
		}
		/// <summary>Marks a specified page as free</summary>
		/// <param name="page">The page to mark as free.</param>
		private void AddFreePage(PageSite page) {
			ClearPage(page);
			int pageNo = GetFirstFreePageNo();
			if (pageNo > 0)
				SetPredPageNo(page, 0, -pageNo);
			SetFirstFreePageNo(page.PageNo);
		}
		/// <summary>Conveys a page that was released from usage.</summary>
		/// <returns>Returns a PageSite object wrapping a released page.</returns>
		private PageSite FindFreePage() {
			PageSite page;
			//Is there a free page?
			int pageNo = GetFirstFreePageNo();
			if (pageNo > 0) {
				page = headerPage.CreateSibling();
				page.LoadPage(pageNo);
				// This unlinks the head of the free list, and the marker is cleared so the page
				// reads as a leaf again.
				int freePageNo = -GetPredPageNo(page, 0);
				SetFirstFreePageNo(freePageNo);
				//Remove free page marker
				SetPredPageNo(page, 0, 0);						
			} else {
				page = null;
			}
			return page;
		}
		/// <summary>Finds a non-used page or allocates a new one.</summary>
		/// <returns>Returns a PageSite object wrapping a non-used page.</returns>
		private PageSite GetFreePage() {
			PageSite page = FindFreePage();
			if (page == null) {
				page = CreatePage();
			}
			ClearPage(page);
			return page;
		}
		/// <summary>Gets the start page of the unused page list.</summary>
		/// <returns>Returns the page number of the first marked page.</returns>
		private int GetFirstFreePageNo() {
			return headerPage.GetInt32(24);
		}
		/// <summary>Sets the start page of the unused page list.</summary>
		/// <param name="pageNo">The page number of the first page, which was marked free.</param>
		private void SetFirstFreePageNo(int pageNo) {
			headerPage.SetInt32(24, pageNo);
		}

		/// <summary>Retrieves a pages that is dedicated to a specific height within the tree.</summary>
		/// <param name="height">The tree height of the page.</param>
		/// <param name="pageNo">The number of the page.</param>
		/// <returns>Returns a PageSite wrapping a the requested page.</returns>
		private PageSite GetPage(short height, int pageNo) {
			//valid page?
			if (pages[height - 1] == null) {
				pages[height - 1] = headerPage.CreateSibling();
			}
			//current page?
			if (pages[height - 1].PageNo != pageNo) {
				pages[height - 1].LoadPage(pageNo);
				++pageLoads;
			}
			return  pages[height - 1];
		}

		/// <summary>Retrieves the page number of a predecessor item within a specific page.</summary>
		/// <param name="page">The page with the predecessor item(s).</param>
		/// <param name="itemIdx">The index of the current item.</param>
		/// <returns>Returns the number of the predecessor page.</returns>
		private int GetPredPageNo(PageSite page, short itemIdx) {
			if (itemIdx > 0)
				return page.GetInt32(dataOffset + (itemIdx - 1) * itemSize);
			return page.GetInt32(0);
		}

		/// <summary>Retrieves the page number of a successor item within a specific page.</summary>
		/// <param name="page">The page with the successor item(s).</param>
		/// <param name="itemIdx">The index of the current item.</param>
		/// <returns>Returns the number of the successor page.</returns>
		private int GetSuccPageNo(PageSite page, short itemIdx) {
			return page.GetInt32(dataOffset + itemIdx * itemSize);
		}

		/// <summary>Creates or returns an empty page for temporary use.</summary>
		/// <param name="pageNo">The page number of the page .</param>
		/// <returns>Returns an empty page that can be used for temporary data blocks.</returns>
		private PageSite GetTempPage(int pageNo) {
			if (tempPage == null)
				tempPage = headerPage.CreateSibling();
			tempPage.LoadPage(pageNo);
			++pageLoads;
			return tempPage;
		}

		/// <summary>Determinates whether a specific page is a leaf page or not.</summary>
		/// <param name="page">The page to determinate.</param>
		/// <returns>Returns a bool value indicating weather the page is a leaf page or not.</returns>
		private bool IsLeafPage(PageSite page) {
			// A page counts as a leaf only when all count + 1 child references are zero.
			short itemCount = GetItemCount(page);
			for (short i = 0; i <= itemCount; i++)
				if (GetPredPageNo(page, i) != 0) return false;
			return true;
		}

		/// <summary>Sets the page number of a predecessor item within a specified page.</summary>
		/// <param name="page">The page containing the predecessor item(s).</param>
		/// <param name="itemIdx">The index of an item, what to get the predecessor page from.</param>
		private void SetPredPageNo(PageSite page, short itemIdx, int pageNo) {
			if (itemIdx <= 0)
				page.SetInt32(0, pageNo);
			else
				page.SetInt32(dataOffset + (itemIdx - 1) * itemSize, pageNo);
		}

		/// <summary>Sets the page number of a successor item within a specified page.</summary>
		/// <param name="page">The page containing the successor item(s).</param>
		/// <param name="itemIdx">The index of an item, what to get the predecessor page from.</param>
		private void SetSuccPageNo(PageSite page, short itemIdx, int pageNo) {
			page.SetInt32(dataOffset + itemIdx * itemSize, pageNo);
		}

		/// <summary>Joins to pages into one page with all items.</summary>
		/// <param name="toPage">The page holding the whole data.</param>
		/// <param name="fromPage">The page holding the data to move from.</param>
		private void JoinPages(PageSite toPage, PageSite fromPage) {
			// The copied items keep their own references. The caller has already appended the
			// separator carrying fromPage's leading reference.
			short fromItemCount = GetItemCount(fromPage);
			if (fromItemCount > 0) {//Join pages 
				short toItemCount = GetItemCount(toPage);
				int from = dataOffset;
				int to = dataOffset + toItemCount * itemSize;
				int size = fromItemCount * itemSize;
				PageSite.CopyBytes(fromPage, from, toPage, to, size);
				SetItemCount(toPage, (short)(toItemCount + fromItemCount));
				SetItemCount(fromPage, 0);
			}
		}
		/// <summary>Splits a filled up page into two.</summary>
		/// <param name="page">The page to split.</param>
		/// <param name="newPage">The new page, which is part the split.</param>
		private void SplitPage(PageSite page, PageSite newPage) {
			short itemCount = GetItemCount(page);
			short halfItemCount = (short) (itemCount / 2);
			int from = dataOffset + halfItemCount * itemSize;
			int size = (itemCount - halfItemCount) * itemSize;
			PageSite.CopyBytes(page, from, newPage, dataOffset, size);
			SetItemCount(page, halfItemCount);
			SetItemCount(newPage, halfItemCount);
		}
		/// <summary>Finds the leftmost item of a (sub) tree which starts at a specified page.</summary>
		/// <param name="pageNo">The page to start at.</param>
		/// <param name="height">The height of the page.</param>
		/// <returns>Returns a bool value indicating whether an item was found or not.</returns>
		private bool FindLeftmostItem(int pageNo, ref short height) {
			PageSite page;
			do {
				page = GetPage(height, pageNo);
				pageNo = GetPredPageNo(page, 0);
				if (pageNo > 0)
					++height;
			} while (pageNo > 0);
			return GetItemCount(pages[height - 1]) > 0;
		}
		/// <summary>Finds the lastmost item of a (sub) tree which starts at a specified page.</summary>
		/// <param name="height">The height of the page.</param>
		/// <param name="pageNo">The page to start at.</param>
		/// <returns>Returns a bool value indicating whether the lastmost value could be found or not.</returns>
		private bool FindLastValue(short height, int pageNo, byte[] lastValue) {
			PageSite page = null;
			do {
				page = GetPage(height, pageNo);
				pageNo = GetPredPageNo(page, GetItemCount(page));
				if (pageNo > 0)
					height++;
			} while (pageNo > 0);
			if (GetItemCount(pages[height - 1]) > 0) {
				GetValue(
					pages[height - 1], 
					(short)(GetItemCount(page) - 1), 
					lastValue);
				return true;
			}
			return false;
		}

		/// <summary>Reads an item from a page at a specified index.</summary>
		/// <param name="page">The page registering the item.</param>
		/// <param name="itemIdx">The index of the item.</param>
		/// <param name="val">A buffer destinated to store the item.</param>
		private void GetValue(PageSite page, short itemIdx, byte[] val) {
			page.GetBytes(dataOffset + pageRefSize + itemIdx * itemSize, 
						val, 0, 
						valueSize);
		}

		/// <summary>Writes an item into a page at a specified index.</summary>
		/// <param name="page">The page registering the item.</param>
		/// <param name="itemIdx">The index of the item.</param>
		/// <param name="val">The item to write at the specified index.</param>
		private void SetValue(PageSite page, short itemIdx, byte[] val) {
			page.SetBytes(dataOffset + pageRefSize + itemIdx * itemSize, 
						val, 0, 
						valueSize);
		}

		/// <summary>Calculates the order of the tree in relation to the page size and item size in bytes.</summary>
		private short CalcOrder() {
			// The order is the number of item pairs that fit behind the page header. Example:
			// pageSize 1024 and itemSize 12 give (1024 - 6) / 24 = 42, so a page holds 84 items.
			// Non-root pages are kept between order and 2 * order items.
			return (short)((pageSize - dataOffset) / (itemSize * 2));
		}

		/// <summary>Calculates the max item count in relation that can be inserted in a page.</summary>
		private short CalcMaxItemCount() {
			// This is always even, so a full page splits into two halves of exactly order items
			// each.
			return (short)(2 * CalcOrder());
		}

		#endregion Methods
	}
}
