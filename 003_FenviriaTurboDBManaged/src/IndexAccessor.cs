/*
 * Gives access to an index through a BTree created once when the accessor is constructed. Tree is
 * served only while the index is in the Open state. Two scratch buffers sized to the index's value
 * size are created on first use and kept for the accessor's lifetime. Dispose closes the tree, so
 * the accessor must not be used for tree access afterwards.
 */
using System;

namespace Fenviria.TurboDBManaged {
	internal class IndexAccessor : IDisposable {
		public IndexAccessor(Index index) {
			this.index = index;
			this.tree = index.CreateTree();
		}


		public Index Index {
			get { return this.index; }
		}


		public IndexDefinition Definition {
			get { return this.index.Definition; }
		}


		public BTree Tree {
			get {
				if (this.index.State != IndexState.Open)
					throw new TurboDBObjectUnavailableException(index.Name);
				return this.tree; 
			}
		}


		public virtual void Dispose() {
			this.tree.Close();
			// Clearing the field after closing means a later Tree call on an open index returns
			// null rather than a closed tree.
			this.tree = null;
		}


		internal short ValueSize {
			get { return index.ValueSize; }
		}


		internal byte[] WorkBuffer1 {
			get {
				// The size is taken at first access, so the buffer keeps that length even if
				// ValueSize later changes.
				if (this.workBuffer1 == null)
					this.workBuffer1 = new byte[ValueSize];
				return this.workBuffer1;
			}
		}

        /// <summary>
        /// This is a second independent buffer, so a caller can hold two values of the index at
        /// once.
        /// </summary>
        internal byte[] WorkBuffer2 {
            get {
                if (this.workBuffer2 == null)
                    this.workBuffer2 = new byte[ValueSize];
                return this.workBuffer2;
            }
        }

		private Index index;
		private BTree tree;
		private byte[] workBuffer1, workBuffer2;
	}
}
