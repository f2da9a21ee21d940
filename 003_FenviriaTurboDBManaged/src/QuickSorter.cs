/*
 * Sorts collected byte arrays with a recursive quicksort that partitions around the middle
 * element. CompareEvent results are negated, so the list ends in descending order, and ExtractTop,
 * which removes from the end, returns the smallest item first.
 */
using System;
using System.Collections;


namespace Fenviria.TurboDBManaged {
	internal class QuickSorter : Sorter {

		internal override event ValueCompareEvent CompareEvent;

		object userData;

		ArrayList items = new ArrayList( Sorter.DefaultCapacity );

		/// <summary>QuickSort sorter type</summary>
		/// <param name="userData">Object type to be passed to Compare event</param>
		internal QuickSorter( object userData ) { 
			this.userData = userData;
		}
		#region Sorter Members

		internal override void Done() {
			items.Clear();
		}

		internal override void AddValue( byte[] value ) {
			items.Add( value );
		}

		internal override void Sort() {
			if ( CompareEvent == null )
				throw new System.NullReferenceException("QuickSort does not define a compare event");
			// The guard is needed because QuickSort(0, -1) would read items[0] for its pivot.
			if ( items.Count > 0 )
				QuickSort( 0, items.Count - 1 );
		}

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

		private void QuickSort( int lo, int hi ) {
			int i = lo;
			int j = hi;
			// The pivot value is held rather than its index, since Exchange moves items.
			object x = (byte[])items[(lo + hi) / 2];

			do {
				while( -CompareEvent((byte[])items[i], 0, (byte[])x, 0, this.userData) < 0 ) i++;
				while( -CompareEvent((byte[])items[j], 0, (byte[])x, 0, this.userData) > 0 ) j--;
				if( i <= j ) {
					Exchange( i, j );
					i++; j--;
				}
			} while ( i <= j );
			// After partitioning, lo..j holds items ranked at or above the pivot and i..hi those
			// at or below; each side recurses only if it has two or more items.
			if( lo < j ) QuickSort( lo, j );
			if( i < hi ) QuickSort( i, hi );
		}

		private void Exchange( int i, int j ) {
			object t = items[i];
			items[i] = items[j];
			items[j] = t;
		}
	}
}
