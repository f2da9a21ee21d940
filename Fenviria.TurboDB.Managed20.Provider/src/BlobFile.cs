/*
 * Stores binary blobs and two-byte-per-character memos as chains of fixed-size pages, using the
 * page allocator and free list it inherits. The first page of a chain has an 8-byte header: the
 * next page number at offset 0 and the total byte size at offset 4. Each following page has only
 * the 4-byte next pointer, so a 256-byte page carries 248 data bytes on the first page and 252 on
 * each later one. Reads and writes use the shared work page, while allocation uses the separate
 * header page, so taking a new page mid-write does not replace the page being filled.
 */
using System;
using System.Text;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class BlobFile : BlobFileBase {

		internal BlobFile() : base() {
			this.PageSize = BlobFileBase.defBlobPageSize;
		}

		internal int AppendBlob( Blob blob ) {
			// A page number of -1, like the 0 used by AppendMemo, makes BuildStartPage take a free
			// or new page instead of reusing one.
			return WriteBlob( -1, blob );
		}

		internal void DeleteBlob( int pageNo ) {
			DeleteChain( pageNo );
		}

		internal void ReadBlob( int pageNo, Blob blob ) {
			CheckPageNo( pageNo );
			PageSite page = LoadWorkPage( pageNo );
			blob.Clear();
			int blobSize = this.GetBlobSize( page );
			if ( blobSize > blob.Capacity )
				blob.Capacity = blobSize;
			int readLen = 0;
			while ( readLen < blobSize ) {
				// Only the first page carries the size field, so its data starts after 8 bytes;
				// later pages skip just the next pointer. Example with 256-byte pages and a
				// 500-byte blob: 248 bytes come from the first page, then 252 from the second.
				int blobHeaderSize = ( readLen == 0 ? 8 : 4 );
				int readMax = PageSize - blobHeaderSize;
				int restSize = blobSize - readLen;
				if ( restSize < readMax )
					readMax = restSize;
				blob.Append( page.Data, page.TileOffset + blobHeaderSize, readMax );
				readLen += readMax;
				if ( readLen < blobSize ) {
					// The next page is followed only while bytes remain, so the last page's
					// pointer is never read.
					pageNo = GetNextPageNo( page );
					page = LoadWorkPage( pageNo );
				}
			}
		}

		internal int WriteBlob( int pageNo, Blob blob ) {
			// A positive pageNo rewrites that blob in place: its first page keeps its number and
			// the rest of its old chain is freed.
			int startPageNo = BuildStartPage( pageNo );
			PageSite page = LoadWorkPage( startPageNo );
			pageNo = startPageNo;
			int blobSize = blob.Length;
			// The size goes into the start page before the loop because later pages have no size
			// field.
			SetBlobSize( page, blobSize );
			int writeLen = 0;
			while ( writeLen < blobSize ) {
				int blobHeaderSize = ( writeLen == 0 ? 8 : 4 );
				int writeMax = PageSize - blobHeaderSize;
				int restSize = blobSize - writeLen;
				if ( restSize < writeMax )
					writeMax = restSize;
				blob.CopyTo( page.Data, page.TileOffset + blobHeaderSize, writeLen, writeMax );
				writeLen += writeMax;
				if ( writeLen < blobSize ) {
					// A page is taken only while data remains, and it is linked from the page just
					// filled before the work page switches to it.
					pageNo = GetFreePage();
					SetNextPageNo( page, pageNo );
					page = LoadWorkPage( pageNo );
				}
			}
			return startPageNo;
		}

		internal int AppendMemo( StringBuilder memo ) {
			return WriteMemo( 0, memo );
		}

		internal void DeleteMemo( int pageNo ) {
			DeleteChain( pageNo );
		}

		internal void ReadMemo( int pageNo, StringBuilder memo ) {
			ReadMemo( pageNo, memo, -1 );
		}

		internal void ReadMemo( int pageNo, StringBuilder memo, int length ) {
			CheckPageNo( pageNo );
			PageSite page = LoadWorkPage( pageNo );
			int textSize = GetBlobSize( page );
			// A negative length reads the whole memo; the stored size counts bytes, two per
			// character.
			if ( length < 0 )
				length = textSize / 2;
			memo.EnsureCapacity( length );
			memo.Length = length;
			int textOffset = 8;
			int readMax = PageSize - textOffset;
			int readIndex = 0;
			for ( int i = 0; i < length; i++ ) {
				memo[i] = (char)page.GetInt16( textOffset + readIndex );
				readIndex += 2;
				// Each character takes two bytes, so with 256-byte pages the first page holds 124
				// characters and each later page holds 126.
				if ( readIndex >= readMax ) {
					pageNo = GetNextPageNo( page );
					page = LoadWorkPage( pageNo );
					readIndex = 0;
					textOffset = 4;
					readMax = PageSize - textOffset;
				}
			}
		}

		internal int WriteMemo( int pageNo, StringBuilder memo ) {
			int startPageNo = BuildStartPage( pageNo );
			pageNo = startPageNo;
			PageSite page = LoadWorkPage( startPageNo );
			// The size field records bytes, so a 10-character memo stores 20.
			int textSize = 2 * memo.Length;
			SetBlobSize( page, textSize );
			int textlen = memo.Length;
			int textOffset = 8;
			int writeMax = PageSize - textOffset;
			int writeIndex = 0;
			for ( int q = 0; q < textlen; q++ ) {
				page.SetInt16( textOffset + writeIndex, (short)memo[q] );
				writeIndex += 2;
				if ( writeIndex >= writeMax ) {
					pageNo = GetFreePage();
					SetNextPageNo( page, pageNo );
					page = LoadWorkPage( pageNo );
					writeIndex = 0;
					textOffset = 4;
					writeMax = PageSize - textOffset;
				}
			}
			return startPageNo;
		}

	}
}
