/*
 * Abstract contract for an index over byte-array values: first, last, next, prior and exact
 * lookups, key and value membership tests, and insert, delete and replace. A ValueCompareEvent is
 * exposed for value comparison. Subclasses supply every behaviour and fill the passed result
 * buffers.
 */
namespace Fenviria.TurboDBManaged {
	public abstract class IndexTree {
		internal abstract event ValueCompareEvent CompareEvent;
		internal abstract void Empty();
		internal abstract bool FindFirstValue(byte[] val);
		internal abstract bool FindLastValue(byte[] val);
		internal abstract bool FindNextValue(byte[] val, byte[] nextVal);
		internal abstract bool FindPriorValue(byte[] val, byte[] priorVal);
		internal abstract bool FindValue(byte[] val, byte[] foundVal);
		internal abstract bool FindValueExact(byte[] val, byte[] foundVal);
		internal abstract int FindKeyExact4(byte[] val, byte[] buffer);
		internal abstract bool ContainsKey(byte[] val);
		internal abstract bool ContainsValue(byte[] val);
		internal abstract bool DeleteValue(byte[] val);
		internal abstract bool InsertValue(byte[] val);
		internal abstract bool ReplaceValue(byte[] prevVal, byte[] newVal);

		protected IndexTree() {
		}

	}
}
