/*
 * Holds one bit per record to mark query hits. Record numbers are 1-based and map to bit recordNo
 * minus 1, so Add(1) sets bit 0. The length is fixed when the set is constructed. Intersect needs
 * both sets to have the same length, because BitArray.And throws otherwise.
 */
using System.Collections;

namespace Fenviria.TurboDBManaged {
	internal class RowSet {
		public RowSet(int countRecords) {
			this.hitList = new BitArray(countRecords);
		}


		public RowSet(RowSet source) {
			// The bits are cloned, so changes to the copy leave the source unchanged.
			this.hitList = (BitArray)source.hitList.Clone();
		}


		public RowSet Clone() {
			return new RowSet(this);
		}


		public int Length {
			get { return this.hitList.Length; }
		}


		public int CalcCount() {
			// This counts the set bits with a linear scan over every record.
			int result = 0;
			for (int i = 0; i < this.hitList.Count; i++) {
				if (hitList[i]) {
					++result;
				}
			}
			return result;
		}
 

		public bool IsEmpty() {
			bool result = true;
			for (int i = 0; i < this.hitList.Count; i++) {
				// The scan stops at the first set bit.
				if (hitList[i]) {
					result = false;
					break;
				}
			}
			return result;
		}


		public void Clear() {
			this.hitList.SetAll(false);
		}


		public void Fill() {
			this.hitList.SetAll(true);
		}


		public void Invert() {
			for (int i = 0; i < this.hitList.Length; i++) {
				this.hitList.Set(i, !this.hitList[i]);
			}
		}
		
		
		public void Add(int recordNo) {
			// Valid record numbers run from 1 to Length. A record number of 0 or above Length
			// throws from BitArray.
			this.hitList.Set(recordNo - 1, true);
		}


		public void Remove(int recordNo) {
			this.hitList.Set(recordNo - 1, false);
		}


		public void Intersect(RowSet rowSet) {
			// BitArray.And changes this set's bits in place and returns the same array, while the
			// other set is left unchanged.
			this.hitList = this.hitList.And(rowSet.hitList);
		}


		public bool Test(int recordNo) {
			return this.hitList[recordNo - 1];
		}
		


		private BitArray hitList;
	}
}
