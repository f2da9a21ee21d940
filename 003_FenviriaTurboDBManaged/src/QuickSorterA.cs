using System;
using System.Collections;

namespace Fenviria.TurboDBManaged {
	internal class QuickSorterA : Sorter, System.Collections.IComparer {

		internal override event ValueCompareEvent CompareEvent;

		object userData;

		ArrayList items = new ArrayList( Sorter.DefaultCapacity );

		/// <summary>QuickSort sorter type</summary>
		/// <param name="userData">Object type to be passed to Compare event</param>
		internal QuickSorterA( object userData ) { 
			this.userData = userData;
		}
		#region Sorter Members

		internal override void Done() {
			items.Clear();
		}

		/// <summary>
		/// The comparison result is negated, so the list is sorted in reverse of the event's order
		/// and ExtractTop, taking from the end, yields the event's smallest value first.
		/// </summary>
		public int Compare(object x, object y) {
			// Compare member of IComparer interface
			return -CompareEvent( (byte[])x, 0, (byte[])y, 0, this.userData);
		}

		internal override void AddValue( byte[] value ) {
			items.Add( value );
		}

		/// <summary>
		/// Throws when no compare handler is attached, because Compare would otherwise call a null
		/// delegate.
		/// </summary>
		internal override void Sort() {
			if ( CompareEvent == null )
				throw new System.NullReferenceException("QuickSort does not define a compare event");
			items.Sort( this );
		}

		/// <summary>
		/// Taking the last element keeps RemoveAt cheap, since no elements have to shift.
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
	}
}
