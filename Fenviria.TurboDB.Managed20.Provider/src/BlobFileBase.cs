/*
 * Manages a paged file whose page 0 is a header and whose pages 1 to lastPage are linked into
 * chains by a next-page number at offset 0, with -1 ending a chain. Freed chains form one free
 * list. Its head, the last page number and the page size live in fields, and WriteHeader copies
 * them to the header page. Pages are handed out by popping the free list or, when it is empty, by
 * growing the file; DeleteChain returns whole chains to the list. NewFile or Open must come before
 * any page access, and CommitChanges persists both header and pages.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal enum BlobFileState { Close, Open, Defect }

	internal abstract class BlobFileBase {

		internal const int defPageSize = 256;
		internal const int defMemoPageSize = 256;
		internal const int defBlobPageSize = 256;
		private Storage storage;
		/// <summary>
		/// Holds the header and is also used to read or edit chain links, kept apart from workPage
		/// so allocating does not replace the data page a subclass is filling.
		/// </summary>
		private PageSite headerPage;
		/// <summary>
		/// Head of the free-page list; -1, or any value outside 1..lastPage, means the list is
		/// empty.
		/// </summary>
		private int nextPage = -1;
		/// <summary>
		/// Highest page number in use; page 0 is the header, so the file spans lastPage + 1 pages.
		/// </summary>
		private int lastPage = 0;
		private bool lost = false;
		/// <summary>
		/// Shared page returned by LoadWorkPage; each load replaces its content, so an earlier
		/// returned reference then shows the new page.
		/// </summary>
		private PageSite workPage;
		private int pageSize = defPageSize;

		/// <summary>
		/// Per-page record used by Check: the page number, its link, the walk that reached it, and
		/// how many pages link to it.
		/// </summary>
		private struct BlobBlock {
			public int no;
			public int next;
			public int marker;
			public int referenceCount;
		}

		internal BlobFileBase() {
		}

		internal int CountFreePages {
			get {
				int countFreePages = 0;
				int nextPage = this.nextPage;
				// Walks the free list through the header page, counting each page it reaches.
				while ( nextPage > 0 ) {
					countFreePages++;
					headerPage.LoadPage( nextPage );
					nextPage = GetNextPageNo( headerPage );
				}
				return countFreePages;
			}
		}

		internal int CountPages {
			get {
				return lastPage;
			}
		}

		internal int PageSize {
			get {
				return pageSize;
			}
			set {
				// Page size takes effect only when NewFile or Open hands it to the storage, so it
				// cannot change while a file is attached.
				if ( State != BlobFileState.Close )
					throw new TurboDBException( "Cannot set blocksize for blob file: file ist already open" );
				pageSize = value;
			}
		}

		internal BlobFileState State {
			get {
				// A set defect flag outranks an attached storage.
				if ( lost )
					return BlobFileState.Defect;
				else if ( storage != null )
					return BlobFileState.Open;
				else
					return BlobFileState.Close;
			}
		}

		internal void NewFile( Storage storage ) {
			// Resets to a file with no free pages and no data pages, so only the header page
			// exists.
			this.nextPage = -1;
			this.lastPage = 0;
			this.lost = false;
			if ( !Storage.IsValidPageSize( pageSize ) )
				throw new TurboDBException( "Invalid blocksize for blob file: " + pageSize.ToString() );
			this.storage = storage;
			this.storage.PageSize = pageSize;
			this.headerPage = new PageSite( this.storage );
			this.headerPage.InitPage( 0 );
			WriteHeader();
			headerPage.Dispose();
			headerPage = null;
			this.storage.CommitChanges();
			// The storage is committed and detached, so State returns Close and Open must be
			// called before any blob or memo access.
			this.storage = null;
		}

		internal void Open( Storage storage ) {
			if ( !Storage.IsValidPageSize( pageSize ) )
				throw new TurboDBException( "Invalid blocksize for blob file: " + pageSize.ToString() );
			this.storage = storage;
			this.headerPage = new PageSite( storage );
			// The header is read with the configured page size and replaces it with the size
			// stored in the file. That size goes to the storage only after the header page is
			// unloaded, and the work page is created afterwards so it uses that size.
			ReadHeader();
			this.headerPage.UnloadPage();
			storage.PageSize = pageSize;
			this.workPage = this.headerPage.CreateSibling();
			this.lost = false;
		}

		internal void Close() {
			if ( workPage != null ) {
				workPage.Dispose();
				workPage = null;
			}
			if ( headerPage != null ) {
				headerPage.Dispose();
				headerPage = null;
			}
			if ( storage != null ) {
				storage.Dispose();
				storage = null;
			}
		}

		internal void Empty() {
			this.nextPage = -1;
			this.lastPage = 0;
			this.lost = false;
			WriteHeader();
			this.workPage.UnloadPage();
			this.headerPage.UnloadPage();
			// Truncates the storage to one page, the header, matching lastPage = 0.
			storage.SetStorageSize( storage.PageSize );
			storage.CommitChanges();
		}

		internal void Rename( string newPath, bool overwrite ) {
			this.storage.Rename( newPath, overwrite );
		}

		internal void CommitChanges() {
			// The counters live in fields between calls, so the header page is refreshed first or
			// the committed free list and page count would be stale.
			WriteHeader();
			this.storage.CommitChanges();
		}

		internal void RevertChanges() {
			this.workPage.UnloadPage();
			this.headerPage.UnloadPage();
			this.storage.DiscardChanges();
			// Reading the header after discarding brings nextPage, lastPage and pageSize back to
			// their committed values.
			ReadHeader();
		}

		/// <summary>
		/// Verifies page links and returns 0 when they are consistent; an empty file passes. A
		/// negative value names the first problem found: -1 a link to page 0 or past lastPage, -2 a
		/// page linking to itself, -3 a page linked from two pages, -4 a loop, -5 a page left
		/// unmarked.
		/// </summary>
		internal int Check() {
			if ( 0 < this.lastPage ) {
				// blocks[i - 1] describes page i, since page 0 is the header and holds no link.
				BlobBlock[] blocks = new BlobBlock[this.lastPage];
				for ( int i = 1; i <= this.lastPage; i++ ) {
					this.headerPage.LoadPage( i );
					blocks[i - 1].no = i;
					blocks[i - 1].next = GetNextPageNo( this.headerPage );
					blocks[i - 1].marker = -1;
					blocks[i - 1].referenceCount = 0;
				}
				for ( int q = 0; q < blocks.Length; q++ ) {
					// Negative links end a chain; a link of zero is rejected because page 0 is the
					// header.
					if ( -1 < blocks[q].next ) {
						if ( blocks[q].next <= 0 || blocks[q].next > lastPage )
							return -1;
						if ( blocks[q].next == blocks[q].no )
							return -2;
						int nxt = blocks[q].next - 1;
						blocks[nxt].referenceCount++;
						if ( 1 < blocks[nxt].referenceCount )
							return -3;
					}
				}
				// Free-list pages are marked 0; reaching a page already marked 0 means the list
				// loops.
				if ( 0 < this.nextPage ) {
					int q = this.nextPage - 1;
					while ( 0 <= q ) {
						if ( blocks[q].marker == 0 )
							return -4;
						blocks[q].marker = 0;
						q = blocks[q].next - 1;
					}
				}
				// Each page not yet reached starts a walk marked with its index + 1, so meeting
				// that mark again within the walk is a loop. Example: pages 1→2→1 give page 1 and
				// page 2 mark 1, then page 1 is reached again with mark 1, returning -4.
				for ( int ii = 0; ii < blocks.Length; ii++ ) {
					if ( blocks[ii].marker == -1 ) {
						int q = ii;
						while ( 0 <= q ) {
							if ( blocks[q].marker == ( ii + 1 ) )
								return -4;
							blocks[q].marker = ii + 1;
							q = blocks[q].next - 1;
						}
					}
				}
				for ( int q = 0; q < blocks.Length; q++ ) {
					if ( blocks[q].marker == -1 )
						return -5;
				}
			}
			return 0;
		}

		/// <summary>
		/// A positive pageNo keeps that page as the start and frees the rest of its old chain, so
		/// an overwritten blob keeps its first page number; zero or negative allocates a fresh
		/// page.
		/// </summary>
		protected int BuildStartPage( int pageNo ) {
			int startPage;
			if ( pageNo <= 0 ) {
				startPage = GetFreePage();
			}
			else {
				CheckPageNo( pageNo );
				this.headerPage.LoadPage( pageNo );
				int rest = GetNextPageNo( this.headerPage );
				// Cutting the link first leaves the kept page pointing nowhere, so it does not
				// reference pages that are now on the free list.
				SetNextPageNo( this.headerPage, -1 );
				if ( rest > 0 )
					DeleteChain( rest );
				startPage = pageNo;
			}
			return startPage;
		}

		protected void CheckPageNo( int pageNo ) {
			if ( pageNo <= 0 || pageNo > this.lastPage )
				throw new TurboDBStorageException( "Request to load invalid storage page {0}, number of pages is {1}.", null, 
				                                  new object[] { pageNo, this.lastPage });
		}

		/// <summary>
		/// Follows chain A to its last page, the one whose link is zero or less, and links it to B;
		/// after the loop the header page still holds that last page, which is the page
		/// SetNextPageNo edits.
		/// </summary>
		protected void ConcatChains( int pageNoA, int pageNoB ) {
			int pageNo = pageNoA;
			long cycleGuard = 0;
			while ( pageNo > 0 ) {
				this.headerPage.LoadPage( pageNo );
				pageNo = GetNextPageNo( this.headerPage );
				// The counter stops walks longer than Int32.MaxValue pages, which a file of
				// int-numbered pages can only produce by looping.
				cycleGuard++;
				if ( cycleGuard > Int32.MaxValue )
					throw new TurboDBException( "Blob file contains cycle" );
			}
			SetNextPageNo( this.headerPage, pageNoB );
		}

		/// <summary>
		/// Returns a whole chain to the free list by putting the current free list behind its last
		/// page and making its first page the new head. Example: free list 5→9 and chain 3→7 give
		/// free list 3→7→5→9.
		/// </summary>
		protected void DeleteChain( int pageNo ) {
			CheckPageNo( pageNo );
			// A free-list head outside 1..lastPage is treated as empty and dropped.
			if ( nextPage > 0 && nextPage <= lastPage )
				ConcatChains( pageNo, nextPage );
			nextPage = pageNo;
		}

		/// <summary>
		/// Only the first page of a chain holds the size, at offset 4.
		/// </summary>
		protected int GetBlobSize( PageSite page ) {
			return page.GetInt32( 4 );
		}

		protected int GetNextPageNo( PageSite page ) {
			return page.GetInt32( 0 );
		}

		protected void SetBlobSize( PageSite page, int blobSize ) {
			page.SetInt32( 4, blobSize );
		}

		protected void SetNextPageNo( PageSite page, int nextPageNo ) {
			page.SetInt32( 0, nextPageNo );
		}

		/// <summary>
		/// Grows the file by one page, initialized with an end-of-chain link, and returns its
		/// number.
		/// </summary>
		protected int CreateNewPage() {
			if ( this.lastPage >= Int32.MaxValue )
				throw new TurboDBException( "Blob file size too large" );
			this.lastPage++;
			// A free-list head at or beyond the new page is moved past it, so FindFreePage keeps
			// treating the list as empty.
			if ( this.nextPage >= this.lastPage )
				this.nextPage = this.lastPage + 1;
			this.headerPage.InitPage( this.lastPage );
			SetNextPageNo( this.headerPage, -1 );
			return this.lastPage;
		}

		/// <summary>
		/// Pops the free-list head and clears its link so it becomes a one-page chain; returns -1
		/// when the head is outside 1..lastPage.
		/// </summary>
		protected int FindFreePage() {
			int freePage = -1;
			if ( nextPage > 0 && nextPage <= lastPage ) {
				freePage = nextPage;
				this.headerPage.LoadPage( nextPage );
				nextPage = GetNextPageNo( this.headerPage );
				SetNextPageNo( this.headerPage, -1 );
			}
			return freePage;
		}

		/// <summary>
		/// Free pages are reused before the file is grown.
		/// </summary>
		protected int GetFreePage() {
			int freePage = FindFreePage();
			if ( freePage < 0 )
				freePage = CreateNewPage();
			return freePage;
		}

		protected PageSite LoadWorkPage( int pageNo ) {
			this.workPage.LoadPage( pageNo );
			return this.workPage;
		}

		/// <summary>
		/// Header layout at page 0: free-list head at offset 0, last page number at 4, page size at
		/// 8.
		/// </summary>
		protected void ReadHeader() {
			this.headerPage.LoadPage( 0 );
			this.nextPage = this.headerPage.GetInt32( 0 );
			this.lastPage = this.headerPage.GetInt32( 4 );
			this.pageSize = this.headerPage.GetInt32( 8 );
		}

		protected void WriteHeader() {
			this.headerPage.LoadPage( 0 );
			this.headerPage.SetInt32( 0, this.nextPage );
			this.headerPage.SetInt32( 4, this.lastPage );
			this.headerPage.SetInt32( 8, this.pageSize );
		}

		private bool ChainIntersects( int startPageNoA, int startPageNoB ) {
			bool flag = false;
			var chain = new System.Collections.Generic.List<int>( 1000 );
			int pageNo = startPageNoA;
			while ( pageNo > 0 ) {
				chain.Add( pageNo );
				this.headerPage.LoadPage( pageNo );
				pageNo = GetNextPageNo( this.headerPage );
			}
			pageNo = startPageNoB;
			while ( pageNo > 0 ) {
				if ( chain.IndexOf( pageNo ) >= 0 ) {
					flag = true;
					break;
				}
				this.headerPage.LoadPage( pageNo );
				pageNo = GetNextPageNo( this.headerPage );
			}
			chain.Clear();
			return flag;
		}
	}

}
