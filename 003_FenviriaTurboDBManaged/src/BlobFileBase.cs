using System;
using System.Collections.Generic;
using System.Text;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

	/// <summary>
	/// This class should be used as the base class for all page based data file objects
	/// </summary>
	internal abstract class BlobFileBase {

		// This struct is used in 'Check' function
		private struct BlobBlock {
			public int no;
			public int next;
			public int marker;
			public int referenceCount;
		}

		/// <summary>
		/// Page 0 of the file is the header page; data pages are numbered from 1 to lastPage.
		/// </summary>
		internal const int defPageSize = 256;
		internal const int defMemoPageSize = 256;
		internal const int defBlobPageSize = 256;


		/// <summary>
		/// The number of free pages that can be used
		/// </summary>
		internal int CountFreePages {
			get {
				// Walks the free list from the header's nextPage, loading each page in turn; a
				// cycle in the free list would make this loop endlessly.
				int counter = 0;
				int pageNo = nextPage;
				while (pageNo > 0) {
					counter++;
					headerPage.LoadPage(pageNo);
					pageNo = GetNextPageNo(headerPage);
				}
				return counter;
			}
		}


		/// <summary>
		/// The number of current pages in the file not including the header block
		/// </summary>
		internal int CountPages {
			get { return lastPage; }
		}


		/// <summary>
		/// Gets and sets the block size in bytes of the storage
		/// </summary>
		internal int PageSize {
			get { return pageSize; }
			set {
				// The page size is written into the header and used by the storage, so it can only
				// change while no storage is attached.
				if (State != BlobFileState.Close) throw
					new TurboDBException("Cannot set blocksize for blob file: file ist already open");
				pageSize = value;
			}
		}


		/// <summary>
		/// Gets the state of the underlying storage
		/// </summary>
		internal BlobFileState State {
			get {
				if (lost) return BlobFileState.Defect;
				else if (storage != null) return BlobFileState.Open;
				else return BlobFileState.Close;
			}
		}

		/// <summary>
		/// Create a new empty file
		/// </summary>
		/// <param name="storage"></param>
		internal void NewFile(Storage storage) {
			// An empty file has no free list (nextPage -1) and no data pages (lastPage 0), only
			// the header page.
			nextPage = -1;
			lastPage = 0;
			lost = false;
			if (!Storage.IsValidPageSize(pageSize)) throw
				new TurboDBException("Invalid blocksize for blob file: " + pageSize.ToString());
			this.storage = storage;
			this.storage.PageSize = pageSize;
			headerPage = new PageSite(storage);

			headerPage.InitPage(0);
			WriteHeader();
			headerPage.Dispose();
			headerPage = null;
			this.storage.CommitChanges();
			// NewFile writes and commits the header and then detaches the storage, so the file
			// must be opened again with Open before use.
			this.storage = null;
		}

		/// <summary>
		/// Open an existing file
		/// </summary>
		/// <param name="storage"></param>
		internal void Open(Storage storage) {
			if (!Storage.IsValidPageSize(pageSize)) throw
				new TurboDBException("Invalid blocksize for blob file: " + pageSize.ToString());
			this.storage = storage;
			headerPage = new PageSite(storage);

			// The header page is read before storage.PageSize is set, so the size stored in the
			// header replaces the one configured beforehand.
			ReadHeader();
			headerPage.UnloadPage();
			storage.PageSize = pageSize;

			workPage = headerPage.CreateSibling();
			lost = false;
		}

		/// <summary>
		/// Close the blobfile
		/// </summary>
		internal void Close() {
			if (workPage != null) {
				workPage.Dispose();
				workPage = null;
			}
			if (headerPage != null) {
				headerPage.Dispose();
				headerPage = null;
			}
			if (storage != null) {
				storage.Dispose();
				storage = null;
			}
		}

		/// <summary>
		/// Empties the file, in other words discards all pages that are in use as well as all free pages
		/// </summary>
		internal void Empty() {
			nextPage = -1;
			lastPage = 0;
			lost = false;
			// Write header information to just one page
			WriteHeader();
			// Unload the pages that are left out
			workPage.UnloadPage();
			headerPage.UnloadPage();
			// Truncates the file to exactly one page, the header, which matches lastPage 0.
			storage.SetStorageSize(storage.PageSize);
			storage.CommitChanges();
		}

		internal void Rename(string newPath, bool overwrite) {
			storage.Rename(newPath, overwrite);
		}

		internal void CommitChanges() {
			WriteHeader();
			storage.CommitChanges();
		}

		internal void RevertChanges() {
			storage.DiscardChanges();
		}

		// 0 - file consistent;
		// -1 - chain ends up in deleted area of file - lost page;
		// -2 - lost cycle;
		// -3 - cycle in chains, dup references - broken link;
		// -4 - cycle in free list - zombie page;
		// -5 - lost chain - no references to it (without i pages) - dead end 
		internal int Check() {
			// Result codes: 0 consistent, -1 link past the last page, -2 page linked to itself, -3
			// page referenced twice, -4 cycle, -5 page not reachable from any chain start.
			if (lastPage > 0) {
				BlobBlock[] pages = new BlobBlock[lastPage];
				for (int i = 1; i <= lastPage; i++) {
					headerPage.LoadPage(i);
					pages[i - 1].no = i;
					pages[i - 1].next = GetNextPageNo(headerPage);
					pages[i - 1].marker = -1;
					pages[i - 1].referenceCount = 0;
				}
				// check block chains
				for (int i = 0; i < pages.Length; i++) {
					if (pages[i].next > -1) {
						// A value of 0 is rejected here, so after the -1 test only 1..lastPage
						// passes.
						if (pages[i].next <= 0 || pages[i].next > lastPage) return -1;
						if (pages[i].next == pages[i].no) return -2;
						int next = pages[i].next - 1;
						pages[next].referenceCount++;
						// Each page may have at most one predecessor; a second reference means two
						// chains merge or a cycle exists.
						if (pages[next].referenceCount > 1) return -3;
					}
				}
				// check free chain
				if (nextPage > 0) {
					// Marker 0 tags free-list pages; seeing marker 0 again during the walk means
					// the free list loops.
					int start = nextPage - 1;
					while (start >= 0) {
						if (pages[start].marker == 0) return -4;
						pages[start].marker = 0;
						start = pages[start].next - 1;
					}
				}
				// mark all pages that are in use
				for (int i = 0; i < pages.Length; i++) {
					if (pages[i].marker == -1) {
						// Chains are walked from every still unmarked page and tagged with its
						// number plus one, so revisiting the same tag inside one walk shows a
						// cycle.
						int start = i;
						while (start >= 0) {
							if (pages[start].marker == i + 1) return -4;
							pages[start].marker = i + 1;
							start = pages[start].next - 1;
						}
					}
				}
				// detect lost pages (no reference)
				for (int i = 0; i < pages.Length; i++) {
					if (pages[i].marker == -1) return -5;
				}
			}
			return 0;
		}


		/// <summary>
		/// Attach a pagenumber to a storage
		/// If pageNo is less than zero, the function will return the number of the first freepage in the freelist
		/// or it will create a new empty page and return the pagenumber of it
		/// Else this function will return the pageNo
		/// All Pages which follow this page number, will be deleted (or conncated to the freelist)
		/// </summary>
		/// <param name="pageNo"></param>
		/// <returns></returns>
		protected int BuildStartPage(int pageNo) {
			int result;

			if (pageNo <= 0)
				result = GetFreePage();
			else {
				// An explicit start page is reused: its tail is cut off and moved to the free
				// list, then the caller rewrites the chain from this page.
				CheckPageNo(pageNo);
				headerPage.LoadPage(pageNo);
				// This is only an information for the caller of this method
				int nextNo = GetNextPageNo(headerPage);
				// This have to be -1, because otherwise DeleteChain has no effect
				SetNextPageNo(headerPage, -1);

				if (nextNo > 0)
					DeleteChain(nextNo);
				result = pageNo;
			}
			return result;
		}


		/// <summary>
		/// Check if pageNo lager than zero or less or equal the allocated number of pages
		/// Otherwise throw a TurboDBStorageException
		/// </summary>
		/// <param name="pageNo"></param>
		protected void CheckPageNo(int pageNo) {
			// Valid numbers are 1..lastPage; page 0 is the header and is never a data page.
			if (pageNo <= 0 || pageNo > lastPage)
				throw new TurboDBStorageException(
					"Request to load invalid storage page {0}, number of pages is {1}.", null, pageNo, lastPage
					);
		}

		private bool ChainIntersects(int startPageNoA, int startPageNoB) {
			bool result = false;
			List<int> tmp = new List<int>(1000);
			// store all pages
			int start = startPageNoA;
			while (start > 0) {
				tmp.Add(start);
				headerPage.LoadPage(start);
				start = GetNextPageNo(headerPage);
			}
			int second = startPageNoB;
			// check storage
			while (second > 0) {
				// A linear IndexOf per page makes this quadratic in chain length.
				if (tmp.IndexOf(second) >= 0) {
					result = true;
					break;
				}
				headerPage.LoadPage(second);
				second = GetNextPageNo(headerPage);
			}
			tmp.Clear();
			return result;
		}


		/// <summary>
		/// Joins two chains of pages to one single chain
		/// </summary>
		/// <param name="pageNoA">start page of the first chain</param>
		/// <param name="pageNoB">start page of the second chain</param>
		protected void ConcatChains(int pageNoA, int pageNoB) {
			int pageNo = pageNoA;
			long cycleCounter = 0;

			while (pageNo > 0) {
				headerPage.LoadPage(pageNo);
				pageNo = GetNextPageNo(headerPage);
				// Avoid cycles in chains
				cycleCounter++;
				// Counts steps instead of tracking visited pages, so a cycle is only detected
				// after more than Int32.MaxValue loads.
				if (cycleCounter > Int32.MaxValue) throw new TurboDBException("Blob file contains cycle");
			}
			// headerPage still holds the last page of chain A here, so its link is set to the
			// start of B.
			SetNextPageNo(headerPage, pageNoB);
		}


		/// <summary>
		/// Puts the chain into the freelist without overwriting
		/// </summary>
		/// <param name="pageNo"></param>
		protected void DeleteChain(int pageNo) {
			CheckPageNo(pageNo);
			// The freed chain becomes the head of the free list and the previous free list is
			// appended after its tail.
			if (nextPage > 0 && nextPage <= lastPage) ConcatChains(pageNo, nextPage);
			nextPage = pageNo;
		}

		/// <summary>
		/// This is only available for MemoFile, BlobFile
		/// Get the size of the memo or blob in bytes
		/// </summary>
		/// <param name="page">The headersibling containing the size</param>
		/// <returns>The size of the memo in bytes</returns>
		protected int GetBlobSize(PageSite page) {
			// Offset 4 of a chain's first page holds the byte count; offset 0 is always the
			// next-page link.
			return page.GetInt32(4);
		}


		/// <summary>
		/// Returns the pagenumber of the next page
		///	If it's Zero this is the end of the pagechain
		///	If it's Less than Zero this is a free page
		/// </summary>
		/// <param name="page">the PageSite to get the pagenumber from</param>
		/// <returns>Returns the pagenumber of the next chained page</returns>
		protected int GetNextPageNo(PageSite page) {
			return page.GetInt32(0);
		}

		/// <summary>
		/// This is only available for MemoFile, BlobFile
		/// Set the size of the memo or blob in bytes
		/// </summary>
		/// <param name="page">The headersibling containing the size</param>
		/// <param name="blobSize">The size of the memo in bytes</param>
		protected void SetBlobSize(PageSite page, int blobSize) {
			page.SetInt32(4, blobSize);
		}

		/// <summary>
		/// Sets the pagenumber of the next page
		/// If it's zero this is the end of the pagechain
		/// If it's less than zero this is a free page
		/// </summary>
		/// <param name="page">The PageSite to get the position from</param>
		/// <param name="nextPageNo">the number of the next page</param>
		protected void SetNextPageNo(PageSite page, int nextPageNo) {
			page.SetInt32(0, nextPageNo);
		}


		/// <summary>
		/// Creates a new page for writing
		/// </summary>
		/// <returns>The created page number</returns>
		protected int CreateNewPage() {

			if (lastPage >= Int32.MaxValue) throw
				new TurboDBException("Blob file size too large");

			lastPage++;
			// Keeps nextPage from pointing at the page that was just created.
			if (nextPage >= lastPage) nextPage = lastPage + 1;
			headerPage.InitPage(lastPage);
			// A new page starts with link -1, marking it as the end of a chain.
			SetNextPageNo(headerPage, -1);
			return lastPage;
		}


		/// <summary>
		/// Try to find a page in the free chain
		/// </summary>
		/// <returns></returns>
		protected int FindFreePage() {
			int result = -1;
			if (nextPage > 0 && nextPage <= lastPage) {
				result = nextPage;
				headerPage.LoadPage(nextPage);
				nextPage = GetNextPageNo(headerPage);
				// The taken page is cut from the free list so that it ends a chain by itself.
				SetNextPageNo(headerPage, -1);
			}
			return result;
		}


		/// <summary>
		/// Tries to take a page from the free page chain, otherwise  creates a new page
		/// </summary>
		/// <returns></returns>
		protected int GetFreePage() {
			int result = FindFreePage();
			if (result < 0) {
				result = CreateNewPage();
			}

			return result;
		}


		/// <summary>
		/// Prepares the working storage to load the given page
		/// </summary>
		/// <param name="pageNo">The page to load</param>
		/// <returns>The prepared storage</returns>
		protected PageSite LoadWorkPage(int pageNo) {
			workPage.LoadPage(pageNo);
			return workPage;
		}


		/// <summary>
		/// Reads the storage header and set all variables that are needed
		/// </summary>
		protected void ReadHeader() {
			headerPage.LoadPage(0);
			nextPage = headerPage.GetInt32(0);
			lastPage = headerPage.GetInt32(4);
			// Header layout: offset 0 is the free-list head, offset 4 is lastPage, offset 8 is the
			// page size.
			pageSize = headerPage.GetInt32(8);
		}


		/// <summary>
		/// Stores all necessary and actual information into the header block
		/// </summary>
		protected void WriteHeader() {
			headerPage.LoadPage(0);
			headerPage.SetInt32(0, nextPage);
			headerPage.SetInt32(4, lastPage);
			headerPage.SetInt32(8, pageSize);
		}

		private Storage storage;
		private PageSite headerPage;
		private bool lost;
		private int pageSize = defPageSize;
		private int nextPage = -1;
		private int lastPage;
		private PageSite workPage;
	}


	/// <summary>
	/// This class represents a memo in the TurboDB. The memos are stored in a separate file 
	/// in blocks linked to a chain
	/// Be sure that the file and all memo objects concerned are closed when executing backup.
	/// </summary>
	internal class MemoFile : BlobFileBase {

		/// <summary>
		/// Initializes a new instance of the MemoFile class. Sets the blockSize to 256 Bytes.
		/// </summary>
		internal MemoFile() {
			PageSize = defPageSize;
		}

		/// <summary>
		/// Writes a new entry in the file and returns the block number.
		/// </summary>
		/// <param name="memo">The information to store</param>
		/// <returns>The start page number of the memo stored</returns>
		internal int AppendMemo(StringBuilder memo) { return WriteMemo(0, memo); }


		/// <summary>
		/// Delete the memo stored on the defined blockNo inclusive it's successors
		/// </summary>
		/// <param name="pageNo">The startpage of the memo to delete</param>
		internal void DeleteMemo(int pageNo) { DeleteChain(pageNo); }


		/// <summary>
		/// Reads the entire memo from the file at defined blockNo
		/// </summary>
		/// <param name="pageNo">The starting page of the memo</param>
		/// <param name="memo">The memo instance to store the data to</param>
		internal void ReadMemo(int pageNo, StringBuilder memo) { ReadMemo(pageNo, memo, -1); }

		/// <summary>
		/// Reads part of a memo from the file at defined blockNo
		/// </summary>
		/// <param name="pageNo">The starting page of the memo part</param>
		/// <param name="memo">The memo instance to store the data to</param>
		/// <param name="length">The length to read of the memo</param>
		internal void ReadMemo(int pageNo, StringBuilder memo, int length) {
			CheckPageNo(pageNo);
			memo.Length = 0;
			// A negative length means read up to the terminator, capped at Int32.MaxValue
			// characters.
			if (length < 0) length = Int32.MaxValue;

			PageSite currWork = LoadWorkPage(pageNo);

			int nextStart = 4;
			// Each page has 4 bytes for the link, so a 256-byte page carries 252 characters.
			int nextLen = PageSize - nextStart;
			int cnt = 0;
			int char_offset = 0;
			bool exit = false;

			while (cnt < length && (!exit)) {
				// Get char at curr page offset
				char ch = currWork.GetChar8(char_offset + nextStart);

				// A 0 or 26 character ends the text.
				if (ch == '\0' || ch == (char)26) {
					// End of file or string reached
					exit = true;
				} else if (ch == '\n') {
					// Process line feed 
					memo.Append(' ');
				} else if (ch == '\r') {
					// Process carriage return - ALWAYS followed by LineFeed
					memo.Append('\r');
					// Stored CR is read back as CR LF; a stored LF becomes a space.
					memo.Append('\n');
				} else
					// Normal char - append to memo
					memo.Append(ch);

				cnt++;
				char_offset++;
				// Have to get next page?
				if (!exit && char_offset >= nextLen) {
					// Get next page of the memo
					int nextNo = GetNextPageNo(currWork);
					currWork = LoadWorkPage(nextNo);
					char_offset = 0;
				}
			}// EndWhile
		}


		/// <summary>
		/// Writes a new memo or a part of a memo in the file and returns the block number and chaincontent
		/// </summary>
		/// <param name="pageNo">The page where to update the memo</param>
		/// <param name="memo">The information to store</param>
		/// <returns>The startpage of the memo written</returns>
		internal int WriteMemo(int pageNo, StringBuilder memo) {
			// Get the pagenumber to start with
			int startNo = BuildStartPage(pageNo);
			// Prepare the working storage
			PageSite currWork = LoadWorkPage(startNo);
			// Passing 0 or a negative pageNo takes a free page or a new one, so AppendMemo uses 0
			// to start a new chain.
			pageNo = startNo;

			// Write all the chars to the storage
			int nextStart = 4;
			int nextLen = PageSize - nextStart;
			int globalPos = 0;
			int localPos = 0;

			while (globalPos < memo.Length) {
				char ch = memo[globalPos];

				// Replace LF with CR LF
				if (ch == '\n') {
					// A lone LF is stored as CR and CR LF is stored as a single CR, so the reader
					// can turn each CR back into CR LF.
					currWork.SetChar8(localPos + nextStart, '\r');
					globalPos++;
				} else if (ch == '\r') {
					currWork.SetChar8(localPos + nextStart, '\r');
					globalPos++;
					if (globalPos < memo.Length)
						if (memo[globalPos] == '\n') globalPos++;
				} else {
					currWork.SetChar8(localPos + nextStart, ch);
					globalPos++;
				}
				localPos++;
				// A new page is linked as soon as the current one is full, even when no characters
				// remain, so the terminator always has a slot.
				if (localPos >= nextLen) {
					// Get the next page to fill with data
					pageNo = GetFreePage();
					SetNextPageNo(currWork, pageNo);
					// Put the new page in the working storage
					currWork = LoadWorkPage(pageNo);
					localPos = 0;
				}
			} // End While

			// set end of string marker
			currWork.SetChar8(localPos + nextStart, '\0');

			// The header is written here so that lastPage and the free-list head match the pages
			// just linked.
			WriteHeader();
			return startNo;
		}

	}


	/// <summary>
	/// This class represents a binary large object (BLOB) in the TurboDB. The blobs are stored in a separate file 
	/// in blocks linked to a chain
	/// Be sure that the file and all BLOB objects concerned are closed when executing backup.
	/// </summary>
	internal class BlobFile : BlobFileBase {

		/// <summary>
		/// Initializes a new instance of the BlobFile class. Sets the blockSize to 256 Bytes.
		/// </summary>
		internal BlobFile() {
			PageSize = defPageSize;
		}

		/// <summary>
		/// Writes a new entry in the file and returns the block number.
		/// </summary>
		/// <param name="blob">The information to store</param>
		/// <returns>The start page number of the blob stored</returns>
		internal int AppendBlob(Blob blob) { return WriteBlob(-1, blob); }

		/// <summary>
		/// Delete the blob stored on the defined blockNo inclusive it's successors
		/// </summary>
		/// <param name="pageNo">The startpage of the blob to delete</param>
		internal void DeleteBlob(int pageNo) { DeleteChain(pageNo); }

		/// <summary>
		/// Reads the entire blob from the file at defined blockNo
		/// </summary>
		/// <param name="pageNo">The starting page of the blob</param>
		/// <param name="blob">The Blob instance to store the data to</param>
		internal void ReadBlob(int pageNo, Blob blob) {
			CheckPageNo(pageNo);

			// Prepare the working storage
			PageSite currWork = LoadWorkPage(pageNo);

			blob.Clear();
			int blobSize = GetBlobSize(currWork);
			// Capacity is raised once up front so the Append calls on each page do not grow the
			// buffer again.
			if (blobSize > blob.Capacity) blob.Capacity = blobSize;

			int curLen = 0;
			while (curLen < blobSize) {
				// Set next start
				int nextStart = curLen == 0 ? 8 : 4;
				// Set Length
				int nextLen = PageSize - nextStart;
				int restLen = blobSize - curLen;
				if (restLen < nextLen) nextLen = restLen;

				// Do the real job of reading bytes
				blob.Append(currWork.Data, currWork.TileOffset + nextStart, nextLen);
				curLen += nextLen;

				// Load next page if there are more bytes to read
				if (curLen < blobSize) {
					int nextNo = GetNextPageNo(currWork);
					currWork = LoadWorkPage(nextNo);
				}
			}// End While
		}

		/// <summary>
		/// Writes a new blob or update part of it in the file and returns the starting block number
		/// </summary>
		/// <param name="pageNo">The startpages of the blob to update or -1 if a new blob</param>
		/// <param name="blob">The information to store</param>
		/// <returns>The startpage of the blob written</returns>
		internal int WriteBlob(int pageNo, Blob blob) {
			// Get the pagenumber to start with and check if we got a valid blockNo
			int startNo = BuildStartPage(pageNo);

			// Prepare the working storage
			PageSite currWork = LoadWorkPage(startNo);
			pageNo = startNo;

			// Store the dataSize
			int dataSize = blob.Length;
			SetBlobSize(currWork, dataSize);

			int writeLen = 0;
			while (writeLen < dataSize) {
				int offset = writeLen == 0 ? 8 : 4;
				int nextLen = PageSize - offset;
				int restLen = dataSize - writeLen;
				if (restLen < nextLen) nextLen = restLen;

				// Copies straight into the page buffer at the page's tile offset.
				blob.CopyTo(currWork.Data, currWork.TileOffset + offset, writeLen, nextLen);
				writeLen += nextLen;

				if (writeLen < dataSize) {
					// Get the next page to fill with data
					pageNo = GetFreePage();
					SetNextPageNo(currWork, pageNo);
					// Put the new page in the working storage
					currWork = LoadWorkPage(pageNo);
				}
			}// End While

			return startNo;
		}


		/// <summary>
		/// Writes a new entry in the file and returns the block number.
		/// </summary>
		/// <param name="memo">The information to store</param>
		/// <returns>The start page number of the memo stored</returns>
		internal int AppendMemo(StringBuilder memo) { return WriteMemo(0, memo); }

		/// <summary>
		/// Delete the memo stored on the defined blockNo inclusive it's successors
		/// </summary>
		/// <param name="pageNo">The startpage of the memo to delete</param>
		internal void DeleteMemo(int pageNo) { DeleteChain(pageNo); }

		/// <summary>
		/// Reads the entire memo from the file at defined blockNo
		/// </summary>
		/// <param name="pageNo">The starting page of the memo</param>
		/// <param name="memo">The memo instance to store the data to</param>
		internal void ReadMemo(int pageNo, StringBuilder memo) { ReadMemo(pageNo, memo, -1); }

		/// <summary>
		/// Reads part of a memo from the file at defined blockNo
		/// </summary>
		/// <param name="pageNo">The starting page of the memo part</param>
		/// <param name="memo">The memo instance to store the data to</param>
		/// <param name="length">The length to read of the memo</param>
		internal void ReadMemo(int pageNo, StringBuilder memo, int length) {
			CheckPageNo(pageNo);

			// Prepare the working storage
			PageSite currWork = LoadWorkPage(pageNo);

			int memoLength = GetBlobSize(currWork);
			// The stored size is in bytes and each character takes two, so 10 bytes give 5
			// characters.
			if (length < 0) length = memoLength / 2;
			memo.EnsureCapacity(length);
			memo.Length = length;

			int nextStart = 8;
			int nextLen = PageSize - nextStart;
			int charPos = 0;
			int globalPos = 0;

			while (globalPos < length) {
				// Characters are stored as 16-bit values; the first page holds (256-8)/2 = 124 and
				// each later page (256-4)/2 = 126.
				memo[globalPos] = (char)currWork.GetInt16(nextStart + charPos);
				charPos += 2;
				globalPos++;
				// Have to get next page?
				if (charPos >= nextLen) {
					// Get the next page of the memo
					int nextNo = GetNextPageNo(currWork);
					// read the next page into the workingstore
					currWork = LoadWorkPage(nextNo);
					charPos = 0;
					nextStart = 4;
					nextLen = PageSize - nextStart;
				}
			}// End While
		}

		/// <summary>
		/// Writes a new memo or a part of a memo in the file and returns the block number
		/// </summary>
		/// <param name="pageNo">The page where to update the memo</param>
		/// <param name="memo">The information to store</param>
		/// <returns>The startpage of the memo written</returns>
		internal int WriteMemo(int pageNo, StringBuilder memo) {
			// Get the pagenumber to start with
			int startNo = BuildStartPage(pageNo);
			pageNo = startNo;

			// Prepare the working storage
			PageSite currWork = LoadWorkPage(startNo);

			// store the memo length
			int dataSize = 2 * memo.Length;
			SetBlobSize(currWork, dataSize);

			// Write all the chars to the storage
			int length = memo.Length;
			int nextStart = 8;
			int nextLen = PageSize - nextStart;
			int charPos = 0;
			int globalPos = 0;

			while (globalPos < length) {
				currWork.SetInt16(nextStart + charPos, (short)memo[globalPos]);
				charPos += 2;
				globalPos++;
				if (charPos >= nextLen) {
					// Get the next page to fill with data
					pageNo = GetFreePage();
					SetNextPageNo(currWork, pageNo);
					// Put the new page in the working storage
					currWork = LoadWorkPage(pageNo);
					charPos = 0;
					nextStart = 4;
					nextLen = PageSize - nextStart;
				}
			}// End While
			return startNo;
		}
	}
}
