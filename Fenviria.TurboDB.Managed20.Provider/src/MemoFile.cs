/*
 * Stores text memos as page chains of 8-bit characters ended by a zero byte. There is no size
 * field, so the text on every page starts right after its 4-byte next-page link. Writing stores
 * each line break, whether \n, \r or \r\n, as a single \r, and reading turns each stored \r back
 * into \r\n.
 */
using System;
using Fenviria.Utilities;
using System.Text;

namespace Fenviria.TurboDBManaged {
	internal class MemoFile : BlobFileBase {

		internal MemoFile() : base() {
			this.PageSize = BlobFileBase.defMemoPageSize;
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
			memo.Length = 0;
			// length caps the number of stored bytes read, not output characters, since one stored
			// \r yields two; a negative length reads up to the terminator.
			if ( length < 0 )
				length = Int32.MaxValue;
			PageSite page = LoadWorkPage( pageNo );
			int textOffset = 4;
			int readMax = PageSize - textOffset;
			int readLen = 0;
			int arrayOffset = 0;
			bool quitReading = false;
			while ( readLen < length && !quitReading ) {
				char c = page.GetChar8( textOffset + arrayOffset );
				// A zero byte or the character 0x1A ends the text.
				if ( c == '\0' || c == Char.ConvertFromUtf32( 0x1a )[0] )
					quitReading = true;
				else {
					// A stored \n byte comes back as a space.
					if ( c == Char.ConvertFromUtf32( 0x0a )[0] )
						memo.Append( ' ' );
					else if ( c == Char.ConvertFromUtf32( 0x0d )[0] ) {
						memo.Append( '\r' );
						memo.Append( '\n' );
					}
					else
						memo.Append( c );
				}
				arrayOffset++;
				readLen++;
				// The next page is loaded only while reading continues, so the terminator's page
				// is the last one touched.
				if ( !quitReading && arrayOffset >= readMax ) {
					int nextPageNo = GetNextPageNo( page );
					page = LoadWorkPage( nextPageNo );
					arrayOffset = 0;
				}
			}
		}

		internal int WriteMemo( int pageNo, StringBuilder memo ) {
			int startPageNo = BuildStartPage( pageNo );
			PageSite page = LoadWorkPage( startPageNo );
			pageNo = startPageNo;
			int textOffset = 4;
			int writeMax = PageSize - textOffset;
			int writeLen = 0;
			int arrayOffset = 0;
			while ( writeLen < memo.Length ) {
				char c = memo[writeLen];
				if ( c == '\n' ) {
					page.SetChar8( arrayOffset + textOffset, '\r' );
					writeLen++;
				}
				else if ( c == '\r' ) {
					page.SetChar8( arrayOffset + textOffset, '\r' );
					writeLen++;
					// A \r\n pair is consumed as one unit so it is stored as a single \r.
					if ( writeLen < memo.Length && memo[writeLen] == '\n' )
						writeLen++;
				}
				else {
					page.SetChar8( arrayOffset + textOffset, c );
					writeLen++;
				}
				arrayOffset++;
				// A full page gets a successor even after the last character, because the
				// terminating zero still needs a slot; with 256-byte pages each page holds 252
				// characters.
				if ( arrayOffset >= writeMax ) {
					pageNo = GetFreePage();
					SetNextPageNo( page, pageNo );
					page = LoadWorkPage( pageNo );
					arrayOffset = 0;
				}
			}
			page.SetChar8( arrayOffset + textOffset, '\0' );
			// Copies the updated free list and page count into the header page; they are committed
			// with the storage by CommitChanges.
			WriteHeader();
			return startPageNo;
		}
	}
}
