/*
 * Holds accessors in insertion order, with the first one added serving as the primary accessor.
 * Lookups return the first accessor whose name matches by TurboDB identifier rules or whose table
 * is the given instance, and null when none does. Clear disposes every accessor before emptying
 * the list, while Remove only drops one without disposing it.
 */
using Fenviria.Utilities;
using System.Collections;
using System.Collections.Generic;


namespace Fenviria.TurboDBManaged {
	internal class AccessorSet : IEnumerable {

		internal AccessorSet() {
			accessors = new List<Accessor>(10);
		}


		#region IEnumerable Members

		public IEnumerator GetEnumerator() {
			return accessors.GetEnumerator();
		}

		#endregion


		/// <summary>
		/// Throws on an empty set, as the list indexer does.
		/// </summary>
		internal Accessor PrimaryAccessor { get { return accessors[0]; } }


		internal void AddAccessor(Accessor accessor) {
			accessors.Add(accessor);
		}


		internal void Remove(Accessor accessor) {
			accessors.Remove(accessor);
		}

		internal void Clear() {
			foreach (Accessor accessor in accessors)
				accessor.Dispose();
			accessors.Clear();
		}


		internal Accessor Find(string accessorName) {
			Accessor result = null;
			foreach (Accessor accessor in accessors) {
				if (accessor.Name.IsTdbIdentifierEqual(accessorName)) {
					result = accessor;
					break;
				}
			}
			return result;
		}


		internal Accessor Find(Table table) {
			Accessor result = null;
			foreach (Accessor accessor in accessors) {
				if (accessor.Table == table) {
					result = accessor;
					break;
				}
			}
			return result;
		}


		#region Private variables
		
		private List<Accessor> accessors;

		#endregion
	
	}

}
