/*
 * Pairs an index with its own tree, opened at construction. Tree refuses access unless the index
 * is open, and Dispose closes the tree and drops it, after which Tree returns null. Both work
 * buffers are allocated on first use at the index value size and then reused.
 */
using System;


namespace Fenviria.TurboDBManaged {

	internal class IndexAccessor : IDisposable {

		public IndexAccessor(Index index) {
			this.index = index;
			this.tree = index.CreateTree();
		}


		#region Public properties

		public Index Index { get { return index; } }

		public IndexDefinition Definition { get { return index.Definition; } }

		public BTree Tree {
			get {
				if (index.State != IndexState.Open)
					throw new TurboDBObjectUnavailableException(index.Name);
				return tree;
			}
		}

		#endregion


		#region IDisposable Members

		public virtual void Dispose() {
			tree.Close();
			tree = null;
		}

		#endregion


		#region Internal properties

		internal short ValueSize { get { return index.ValueSize; } }

		internal byte[] WorkBuffer1 { get { if (workBuffer1 == null) workBuffer1 = new byte[ValueSize]; return workBuffer1; } }

		internal byte[] WorkBuffer2 { get { if (workBuffer2 == null) workBuffer2 = new byte[ValueSize]; return workBuffer2; } }

		#endregion

	
		#region Private variables

		private Index index;

		private BTree tree;

		private byte[] workBuffer1;

		private byte[] workBuffer2;

		#endregion

	}

}
