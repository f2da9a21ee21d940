/*
 * Implements a reader-writer lock for one named resource plus a table of record locks, all guarded
 * by the monitor of the readers list. TryAcquireRead and TryAcquireWrite never block and back
 * LockClient's polling, while AcquireRead and AcquireWrite queue the client and wait on its event.
 * The release methods call SignalNext, which wakes the head of the writer queue first and then the
 * reader queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenviria.TurboDBManaged
{
	class Locker : ILocker
	{
		public Locker(string name) {
			this.name = name;
		}

		string name;
		public string Name { get { return name; } }

		List<ILockClient> readers = new List<ILockClient>(10);
		ILockClient writer = null;
		Dictionary<int, ILockClient> recordLocks = new Dictionary<int, ILockClient>(1000);
		Queue<LockClient> writerQueue = new Queue<LockClient>();
		Queue<LockClient> readerQueue = new Queue<LockClient>();

		public void Rename(string newName) {
			name = newName;
		}

		/// <summary>
		/// LockManager refuses to remove a locker while any holder or queued client exists.
		/// </summary>
		public bool IsInUse { get { return readers.Count > 0 || writer != null || readerQueue.Count > 0 || writerQueue.Count > 0; } }

		public bool TryAcquireRead(LockClient client) {
			bool res = false;
			lock (readers) {
				CheckInvariant();
				// A read is refused while any client is queued, so new readers cannot overtake
				// waiting writers.
				if ((writerQueue.Count <= 0 && readerQueue.Count <= 0)
					&& (writer == null)
					) {
					readers.Add(client);
					res = true;
				}
			}
			return res;
		}

		public void AcquireRead(LockClient client) {
			lock (readers) {
				if (!TryAcquireRead(client)) {
					readerQueue.Enqueue(client);
					// The monitor is released while waiting so releasers can enter and signal; the
					// nested lock in TryAcquireRead is reentrant and leaves exactly one level held
					// here.
					Monitor.Exit(readers);
					client.Wait(-1);
					Monitor.Enter(readers);
					readerQueue.Dequeue();
					readers.Add(client);
				}

			}
		}

		public bool TryAcquireWrite(LockClient client) {
			bool res = false;
			lock (readers) {
				CheckInvariant();
				if ((writerQueue.Count <= 0)
					&& (writer == null)
					&& (readers.Count <= 0)
					) {
					writer = client;
					res = true;
				}
			}
			return res;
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

		public bool IsRecordLocked(ILockClient client, int recordNo) {
			bool res;
			lock (readers) {
				CheckInvariant();
				res = recordLocks.ContainsKey(recordNo);
			}
			return res;
		}

		public void LockRecord(ILockClient client, int recordNo) {
			lock (readers) {
				CheckInvariant();
				try {
					// Dictionary.Add rejects a second lock on the same record number with
					// ArgumentException, which is rethrown as LockingException.
					recordLocks.Add(recordNo, client);
				} catch (System.ArgumentException) {
					throw new LockingException("Record lock exists already");
				}
			}
		}

		public void UnlockRecord(LockClient client, int recordNo) {
			lock (readers) {
				CheckInvariant();
				// Removes the record lock whichever client holds it; an absent record number is
				// ignored.
				recordLocks.Remove(recordNo);
			}
		}

		void SignalNext() {
			if (writerQueue.Count > 0) {
				// A waiting writer is woken only when no writer or reader holds the lock; readers
				// are woken only when no writer waits and no reader holds.
				if (writer == null && readers.Count == 0) {
					writerQueue.Peek().Signal(this);
				}
			} else if (readerQueue.Count > 0 && readers.Count == 0) {
				readerQueue.Peek().Signal(this);
			}
		}

		void CheckInvariant() {
		}

	}
}
