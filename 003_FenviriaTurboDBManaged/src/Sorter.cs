/*
 * Abstract contract for sorters: callers add byte arrays, call Sort, take results with ExtractTop,
 * then call Done, with comparisons going through CompareEvent. The base UserData ignores writes
 * and returns null.
 */
namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// Base class of the sorter types
	/// </summary>
	internal abstract class Sorter {

		internal const int DefaultCapacity = 100000;

		internal abstract event ValueCompareEvent CompareEvent;

		internal Sorter() {
		}

		internal abstract void AddValue( byte[] value );

		internal abstract void Sort();

		internal abstract byte[] ExtractTop();

		internal virtual void Done() {
		}

		internal virtual object UserData {
			get { return null; }
			set { }
		}

		internal virtual void Init() {
		}
	}
}
