/*
 * Collects byte arrays and sorts them with a top-down merge sort, comparing through CompareEvent
 * with userData. Every comparison negates the event's result, so the list ends in descending
 * CompareEvent order, and repeated ExtractTop calls return items from the smallest up. Algorithm
 * picks one of three merge steps, and Sort sizes the shared scratch buffer for it before
 * recursing.
 */
using System;
using System.Collections;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// MergeSorter - Merge sort implementation
	/// </summary>
	internal class MergeSorter : Sorter {

		#region MergeAlgorithm enum
		/// <summary>
		/// Basic copies the whole range into scratch, Efficient copies only the left half, and
		/// Bitonic copies the left half forward and the right half reversed.
		/// </summary>
		internal enum MergeAlgorithm {
			Basic,
			Efficient,
			Bitonic
		}
		#endregion
		#region Instance fields		
		internal override event ValueCompareEvent CompareEvent;
		object userData;
		ArrayList items = new ArrayList( Sorter.DefaultCapacity );
		MergeAlgorithm algorithm = MergeAlgorithm.Efficient;
		object[] itemBuf = null;
		#endregion
		#region Construction and destruction
		/// <summary>MergeSort sorter type</summary>
		/// <param name="userData">Object type to be passed to Compare event</param>
		internal MergeSorter( object userData ) { 
			this.userData = userData;
		}
		#endregion
		#region Sorter Members

		internal override void Done() {
			items.Clear();
			itemBuf = null;
		}


		internal MergeAlgorithm Algorithm {
			get { return algorithm; }
			set { algorithm = value; }
		}

		internal override object UserData {
			get { return userData; }
			set { userData = value; }
		}

		internal override void AddValue( byte[] value ) {
			items.Add( value );
		}

		internal override void Sort() {
			if (CompareEvent == null)
				throw new System.NullReferenceException("MergeSort does not define a compare event");
			// Allocate always the same size buffer
			itemBuf = CreateItemBuf();
			// Sort
			MergeSort( 0, items.Count - 1 );
		}

		/// <summary>
		/// Returns null once the list is empty.
		/// </summary>
		internal override byte[] ExtractTop() {
			byte[] value = null;
			// Extract values in order to make the one with the largest value available for extraction next time
			if (items.Count > 0) {
				value = (byte[])items[items.Count - 1];
				items.RemoveAt( items.Count - 1 );
			}
			return value;
		}
		#endregion
		#region Additional properties

		private object[] CreateItemBuf() {
			int bufLength = 0;
			switch (Algorithm) {
				case MergeAlgorithm.Basic:
					bufLength = items.Count;
					break;
				case MergeAlgorithm.Efficient:
					// The left half of any range never exceeds this size; with 5 items the top
					// merge has m 2 and needs 3 slots, and 5 / 2 + 1 is 3.
					bufLength = items.Count / 2 + 1;
					break;
				case MergeAlgorithm.Bitonic:
					bufLength = items.Count;
					break;
			}
			return new object[bufLength];
		}
		#endregion

		#region Additional methods

		private void MergeSort( int lo, int hi ) {
			if ( lo < hi ) {
				// split problem in sub-problems
				int m = (lo + hi) / 2;
				MergeSort( lo, m );
				MergeSort( m + 1, hi );
				// Merge sub problems
				switch (Algorithm) {
					case MergeSorter.MergeAlgorithm.Basic: MergeBasic( lo, m, hi ); break;
					case MergeSorter.MergeAlgorithm.Efficient: MergeEfficient( lo, m, hi ); break;
					case MergeSorter.MergeAlgorithm.Bitonic: MergeBitonic( lo, m, hi ); break;
				}
			}
		}

		/// <summary>
		/// The buffer is indexed by absolute position, hence its full-length size. Leftover
		/// right-half items already sit in place, so only left leftovers are copied back.
		/// </summary>
		private void MergeBasic( int lo, int m, int hi ) {
			int i;
			// Copy items
			for ( i = lo; i <= hi; i++)
				itemBuf[i] = items[i];

			int i1 = lo;
			int i2 = m + 1;
			int o = lo;
			while (i1 <= m && i2 <= hi) {
				int cr = -CompareEvent((byte[])itemBuf[i1], 0, (byte[])itemBuf[i2], 0, this.userData);
				if ( cr <= 0 )
					items[o++] = itemBuf[i1++];
				else
					items[o++] = itemBuf[i2++];
			}
			while ( i1 <= m ) {
				items[o++] = itemBuf[i1++];
			}
		}

		private void MergeEfficient( int lo, int m, int hi ) {
			// Copy items
			int itemBufLen = 0;
			for ( int i = lo; i <= m; i++) {
				itemBuf[itemBufLen++] = items[i];
			}

			itemBufLen = 0;
			int i2 = m + 1;
			int o = lo;
			// o - lo counts items taken from both halves and i2 - m - 1 counts those taken from
			// the right, so o < i2 holds exactly while buffered left items remain; right leftovers
			// are already in place.
			for ( ; o < i2 && i2 <= hi; ) {
				int cr = -CompareEvent((byte[])itemBuf[itemBufLen], 0, (byte[])items[i2], 0, this.userData);
				if ( cr <= 0 )
					items[o++] = itemBuf[itemBufLen++];
				else
					items[o++] = items[i2++];
			}
			while ( o < i2 ) {
				items[o++] = itemBuf[itemBufLen++];
			}
		}

		/// <summary>
		/// Reversing the right half lets the merge take from both ends of the buffer with no bounds
		/// checks. With left 9, 5 and right 7, 2 (values as CompareEvent ranks them), the buffer is
		/// 9, 5, 2, 7 and the output is 9, 7, 5, 2.
		/// </summary>
		private void MergeBitonic( int lo, int m, int hi ) {
			int i1;
			int i2;
			int o;

			// Copy items in proper order
			i1 = lo;
			i2 = hi;
			o = lo;
			while ( i1 <= m ) {
				itemBuf[o++] = items[i1++];
			}
			while ( i2 > m ) {
				itemBuf[o++] = items[i2--];
			}

			i1 = lo;
			i2 = hi;
			o = lo;
			while ( i1 <= i2 ) {
				int res = -CompareEvent((byte[])itemBuf[i1], 0, (byte[])itemBuf[i2], 0, this.userData);
				if ( res <= 0 )
					items[o++] = itemBuf[i1++];
				else
					items[o++] = itemBuf[i2--];
			}
		}
		#endregion
	}
}
