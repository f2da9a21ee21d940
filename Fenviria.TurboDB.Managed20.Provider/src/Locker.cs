/*
 * A reader-writer lock for one object, with FIFO queues of blocked clients and a table of record
 * locks, all guarded by a monitor on the readers list. Clients that fail to get the lock join a
 * queue and block on their own event in LockClient until SignalNext wakes the head of a queue.
 * Queued writers go before queued readers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenviria.TurboDBManaged {
	internal class Locker : ILocker {

		public Locker(string name) {
			this.name = name;
		}
		
		#region Lock management	

		public string Name {
			get { return name; }
		}


		public void Rename(string newName) {
			name = newName;
		}


		public bool IsInUse {
			get { return ((readers.Count > 0) || (writer != null) || (readerQueue.Count > 0) || (writerQueue.Count > 0)); }
		}


		/// <summary>
		/// Refuses while anyone is queued, so new readers cannot overtake a waiting writer.
		/// </summary>
		public bool TryAcquireRead(LockClient client) {
			bool result = false;
			lock (readers) {
				CheckInvariant();
				if ((readerQueue.Count <= 0) && (writerQueue.Count <= 0) && (writer == null)) {
					readers.Add(client);
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// The monitor is re-entrant, so the nested lock in TryAcquireRead succeeds. The monitor is
		/// released while the client is blocked so holders can release and signal, then taken back
		/// so the enclosing lock can exit it.
		/// </summary>
		public void AcquireRead(LockClient client) {
			lock (readers) {
				if (!TryAcquireRead(client)) {
					readerQueue.Enqueue(client);
					Monitor.Exit(readers);
					client.Wait(-1);
					Monitor.Enter(readers);
					readerQueue.Dequeue();
					readers.Add(client);
				}
			}
		}


		public bool TryAcquireWrite(LockClient client) {
			bool result = false;
			lock (readers) {
				CheckInvariant();
				if (writerQueue.Count <= 0 && writer == null && readers.Count <= 0) {
					writer = client;
					result = true;
				}
			}
			return result;
		}


		public void AcquireWrite(LockClient client) {
			lock (readers) {
				CheckInvariant();
				if (!TryAcquireWrite(client)) {
					writerQueue.Enqueue(client);
					Monitor.Exit(readers);
					client.Wait(-1);
					Monitor.Enter(readers);
					writerQueue.Dequeue();
				}
				writer = client;
			}
		}


		public void ReleaseRead(ILockClient client) {
			lock (readers) {
				CheckInvariant();
				readers.Remove(client);
				SignalNext();
			}
		}


		public void ReleaseWrite(ILockClient client) {
			lock (readers) {
				CheckInvariant();
				writer = null;
				SignalNext();
			}
		}


		/// <summary>
		/// Reports a lock held by any client, not only the one passed in.
		/// </summary>
		public bool IsRecordLocked(ILockClient client, int recordNo) {
			bool result;
			lock (readers) {
				CheckInvariant();
				result = recordLocks.ContainsKey(recordNo);
			}
			return result;
		}


		/// <summary>
		/// Dictionary.Add throws ArgumentException for a record number already present, which
		/// becomes a LockingException, so each record number has at most one holder.
		/// </summary>
		public void LockRecord(ILockClient client, int recordNo) {
			lock (readers) {
				CheckInvariant();
				try {
					recordLocks.Add(recordNo, client);
				} catch (ArgumentException) {
					throw new LockingException("Record lock exists already");
				}
			}
		}


		public void UnlockRecord(LockClient client, int recordNo) {
			lock (readers) {
				CheckInvariant();
				recordLocks.Remove(recordNo);
			}
		}


		/// <summary>
		/// A queued writer is woken only when the lock is fully free, and queued readers keep
		/// waiting while any writer is queued.
		/// </summary>
		void SignalNext() {
			if (writerQueue.Count > 0) {
				if (writer == null && readers.Count == 0) {
					writerQueue.Peek().Signal(this);
				}
			} else if (readerQueue.Count > 0 && readers.Count == 0) {
				readerQueue.Peek().Signal(this);
			}
		}
		#endregion

		#region Privates
		
		void CheckInvariant() {
		}


		private string name;
		private ILockClient writer;
		private List<ILockClient> readers = new List<ILockClient>(10);
		private Dictionary<int, ILockClient> recordLocks = new Dictionary<int, ILockClient>(1000);
		Queue<LockClient> writerQueue = new Queue<LockClient>();
		Queue<LockClient> readerQueue = new Queue<LockClient>();

		#endregion
	}
}
