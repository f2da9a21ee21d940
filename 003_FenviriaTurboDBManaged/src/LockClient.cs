/*
 * Tracks one client's lock requests in a list sorted by locker hash code, with one LockInfo per
 * locker holding the requested type and nested read and write counts. Requests are added while the
 * client is inactive. AcquireLocks then polls every locker with non-blocking TryAcquire calls,
 * sleeping 1 ms between passes until all are held or LockingTimeOut passes have failed, and on
 * failure gives back what it got. While active, only TryAcquireWriteLock may add a locker, and the
 * release methods end the active state. lockEvents stays index-aligned with lockRequests so a
 * Locker can wake this client through Signal and Wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenviria.TurboDBManaged
{
	class LockingException : System.Exception {
		internal LockingException(string message)
			: base(message) { }
	}

	class LockClient : ILockClient {
		// New style lockmanager and locking

		LockManager lockManager;
		/// <summary>
		/// True from AcquireLocks until a release method runs; while it is true, the request set
		/// may only grow through TryAcquireWriteLock.
		/// </summary>
		bool active = false;
		class LockInfo {
			public Locker locker;
			/// <summary>
			/// writeLocks and readLocks count nested holds; the Locker is acquired on the first
			/// hold and released when the count returns to zero.
			/// </summary>
			public int writeLocks;
			public int readLocks;
			public LockType type;
			/// <summary>
			/// True once the request was satisfied in the current AcquireLocks round;
			/// ReleaseObtainedLocks acts only on obtained entries.
			/// </summary>
			public bool obtained;
			public LockInfo(Locker locker) {
				this.locker = locker;
			}
		}
		class LockInfoComparer : IComparer<LockInfo> {
			/// <summary>
			/// Orders by locker hash code with null entries after all others, the same order
			/// FindLocker searches.
			/// </summary>
			public int Compare(LockInfo x, LockInfo y) {
				if (x == null && y == null)
					return 0;
				if (x == null)
					return 1;
				if (y == null)
					return -1;
				return x.locker.GetHashCode().CompareTo(y.locker.GetHashCode());
			}
		}

		static LockInfoComparer lockInfoComparer = new LockInfoComparer();

		List<LockInfo> lockRequests = new List<LockInfo>(10);
		/// <summary>
		/// Parallel to lockRequests by index; AcquireLocks and TryAcquireWriteLock keep it at least
		/// as long as the request list.
		/// </summary>
		AutoResetEvent[] lockEvents = new AutoResetEvent[0];

		public LockClient(LockManager manager) {
			lockManager = manager;
		}
		
		/// <summary>
		/// Blocks until any of this client's events is set and returns its index, or
		/// WaitHandle.WaitTimeout when the time runs out; -1 waits forever.
		/// </summary>
		public int Wait(int milliSeconds) {
			int res = WaitHandle.WaitAny(lockEvents, milliSeconds, false);
			return res;
		}

		public void Signal(Locker locker) {
			int index = FindLocker(locker);
			lockEvents[index].Set();
		}

		public bool ActiveLocks {
			get { return active; }
		}

		public void ClearLockRequests() {
			if (active)
				throw new InvalidOperationException("Cannot clear lock requests in active state.");
			// Entries and their hold counts stay; only the requested types drop to None, so the
			// next AcquireLocks skips them until they are requested again.
			for (int i = 0; i < lockRequests.Count; i++) {
				lockRequests[i].type = LockType.None;
				if (i < lockEvents.Length)
					lockEvents[i].Reset();
			}
		}

		public void AddLockRequest(ILocker locker, LockType type) {
			if (active)
				throw new TurboDBException("Cannot add lock request to active locks");

			int pos = FindLocker(locker);
			if (pos < 0)
				pos = InsertLocker((Locker)locker);

			// Keeps the larger LockType value, so a repeated request for the same locker never
			// lowers it.
			if (type > lockRequests[pos].type)
				lockRequests[pos].type = type;
		}

		/// <summary>
		/// Binary search by hash code that returns the index of the matching entry, or the bitwise
		/// complement of the insertion point when none matches; lockers are matched by hash code
		/// alone. With hashes 10, 20, 30 and target 25, lo ends at 1 and hi at 2, hash 20 differs,
		/// so it returns ~2 (-3).
		/// </summary>
		private int FindLocker(ILocker locker) {
			int lo = -1;
			int hi = lockRequests.Count;
			// Invariant: entries up to lo have hash codes not above the target, and entries from
			// hi on have larger ones.
			while (hi > (lo + 1)) {
				int i = (lo + hi) / 2;
				if (locker.GetHashCode() >= lockRequests[i].locker.GetHashCode())
					lo = i;
				else
					hi = i;
			}

			if (hi <= 0)
				return -1;
			if (lo >= lockRequests.Count)
				return ~lockRequests.Count;

			if (locker.GetHashCode() == lockRequests[lo].locker.GetHashCode())
				return lo;

			return ~hi;
		}

		public void AcquireLocks() {
			for (int i = 0; i < lockRequests.Count; i++) {
				lockRequests[i].obtained = false;
			}

			// Growing replaces every event with a new unsignaled one and leaves ten spare slots.
			if (lockRequests.Count > lockEvents.Length) {
				lockEvents = new AutoResetEvent[lockRequests.Count + 10];
				for (int i = 0; i < lockEvents.Length; i++) {
					lockEvents[i] = new AutoResetEvent(false);
				}
			}

			active = true;
			try {
				int count = 0;
				// Each pass retries only entries not yet obtained; entries of type None never
				// count as missing.
				do {
					bool allLocked = true;
					for (int i = 0; i < lockRequests.Count; i++) {
						if (lockRequests[i].obtained == false) {
							switch (lockRequests[i].type) {
								case LockType.None:
									break;
								case LockType.Writing:
									// A write already held just nests another hold without
									// touching the Locker.
									if (lockRequests[i].writeLocks > 0) {
										lockRequests[i].writeLocks++;
										lockRequests[i].obtained = true;
									} else {
										if (lockRequests[i].locker.TryAcquireWrite(this)) {
											lockRequests[i].writeLocks = 1;
											lockRequests[i].obtained = true;
										} else allLocked = false;
									}
									break;
								case LockType.Reading:
									// A read nests under a held write or read, so only the first
									// hold calls TryAcquireRead.
									if (lockRequests[i].writeLocks > 0 || lockRequests[i].readLocks > 0) {
										lockRequests[i].readLocks++;
										lockRequests[i].obtained = true;
									} else {
										if (lockRequests[i].locker.TryAcquireRead(this)) {
											lockRequests[i].readLocks = 1;
											lockRequests[i].obtained = true;
										} else allLocked = false;
									}
									break;
							}
						}
					}
					if (allLocked)
						break;
					else {
						// count counts failed passes, so with LockingTimeOut at 10000 the wait
						// gives up after 10000 sleeps of at least 1 ms each.
						Thread.Sleep(1);
						count++;
					}
				} while (count < LockManager.LockingTimeOut);
				if (count >= LockManager.LockingTimeOut)
					throw new LockingException("Time out");
			} catch (Exception) {
				ReleaseObtainedLocks(false);
				active = false;
				throw;
			}				
		}

		/// <summary>
		/// Adds a new locker to an active client and tries its write lock once without waiting; the
		/// result tells whether the lock was obtained.
		/// </summary>
		public bool TryAcquireWriteLock(ILocker locker) {
			if (!active)
				throw new TurboDBException("TryAcquireWriteLock only with active locks.");
			if (FindLocker(locker) >= 0)
				throw new TurboDBException("Locker already exists.");

			int pos = InsertLocker((Locker)locker);
			lockRequests[pos].type = LockType.Writing;

			// Update lock events
			if (lockEvents.Length < lockRequests.Count) {
				AutoResetEvent[] tmp = new AutoResetEvent[lockRequests.Count + 10];
				for (int i = 0; i < lockEvents.Length; i++) {
					tmp[i] = lockEvents[i];
				}
				for (int i = lockEvents.Length; i < tmp.Length; i++) {
					tmp[i] = new AutoResetEvent(false);
				}
				lockEvents = tmp;
			}
			// Rotates the last event into slot pos and shifts the rest right, so events stay
			// aligned with the inserted request; with events A, B, C, D and pos 1 the result is A,
			// D, B, C.
			AutoResetEvent e = lockEvents[lockEvents.Length - 1];
			for (int i = lockEvents.Length - 1; i > pos; i--) {
				lockEvents[i] = lockEvents[i - 1];
			}
			lockEvents[pos] = e;


			// try locking
			if (lockRequests[pos].writeLocks > 0) {
				lockRequests[pos].writeLocks++;
				lockRequests[pos].obtained = true;
			} else {
				if (lockRequests[pos].locker.TryAcquireWrite(this)) {
					lockRequests[pos].writeLocks = 1;
					lockRequests[pos].obtained = true;
				}
			}
			return lockRequests[pos].obtained;
		}

		/// <summary>
		/// With onlyReads true, obtained write entries keep their Locker hold but are still marked
		/// not obtained; active ends either way.
		/// </summary>
		public void ReleaseObtainedLocks(bool onlyReads) {
			for (int i = 0; i < lockRequests.Count; i++) {
				if (lockRequests[i].obtained) {
					if (!onlyReads || lockRequests[i].type == LockType.Reading) {
						ReleaseObtainedLock(lockRequests[i]);
					}
					lockRequests[i].obtained = false;
				}
			}
			active = false;
		}

		void ReleaseObtainedLock(LockInfo lockState) {
			switch (lockState.type) {
				case LockType.None: break;
				case LockType.Writing:
					lockState.writeLocks--;
					if (lockState.writeLocks <= 0)
						lockState.locker.ReleaseWrite(this);
					break;
				case LockType.Reading:
					lockState.readLocks--;
					// A read nested under a held write never took a read lock on the Locker, so it
					// is released there only when no write hold remains.
					if (lockState.readLocks <= 0 && lockState.writeLocks <= 0)
						lockState.locker.ReleaseRead(this);
					break;
			}
		}

		/// <summary>
		/// Drops every hold at once regardless of nesting depth; a write hold takes precedence
		/// because nested reads took no Locker read lock. The entries stay in the list.
		/// </summary>
		public void ReleaseAllLocks() {
			for (int i = 0; i < lockRequests.Count; i++) {
				if (lockRequests[i].writeLocks > 0) {
					lockRequests[i].locker.ReleaseWrite(this);
				} else if (lockRequests[i].readLocks > 0) {
					lockRequests[i].locker.ReleaseRead(this);
				}
				lockRequests[i].writeLocks = 0;
				lockRequests[i].readLocks = 0;
				lockRequests[i].obtained = false;
			}
			active = false;
		}

		public void ReleaseLock(ILocker locker, LockType type) {
			if (!active)
				throw new TurboDBException("Locks are not active.");
			int pos = FindLocker(locker);
			if (pos < 0)
				throw new TurboDBException("Locker not found.");

			switch (type) {
				case LockType.Writing:
					if (lockRequests[pos].writeLocks > 1) {
						lockRequests[pos].writeLocks--;
					} else {
						lockRequests[pos].locker.ReleaseWrite(this);
                        lockRequests[pos].writeLocks = 0;
					}
					break;
				case LockType.Reading:
					if (lockRequests[pos].readLocks > 1) {
						lockRequests[pos].readLocks--;
					} else {
						if (lockRequests[pos].writeLocks <= 0) {
							lockRequests[pos].locker.ReleaseRead(this);
						}
						lockRequests[pos].readLocks = 0;
					}
					break;
			}
		}

		/// <summary>
		/// Reuses a trailing entry whose locker is null instead of allocating. Callers check
		/// FindLocker first, so BinarySearch returns the complement of the insertion point: with
		/// hashes 10 and 30 and a new 20 it returns ~1, the entry goes to index 1, and 1 is
		/// returned.
		/// </summary>
		private int InsertLocker(Locker locker) {
			LockInfo lockInfo;
			if (lockRequests.Count > 0 && lockRequests[lockRequests.Count - 1].locker == null) {
				lockInfo = lockRequests[lockRequests.Count - 1];
				lockRequests.RemoveAt(lockRequests.Count - 1);
				lockInfo.locker = locker;
			} else {
				lockInfo = new LockInfo(locker);
			}
			int index = lockRequests.BinarySearch(lockInfo, lockInfoComparer);
			lockRequests.Insert(~index, lockInfo);
			return ~index;
		}

		/// <summary>
		/// The record methods require the locker to be among this client's requests, then delegate
		/// to that Locker's record table.
		/// </summary>
		public bool IsRecordLocked(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			return ((Locker)locker).IsRecordLocked(this, recordNo);
		}

		public void LockRecord(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			((Locker)locker).LockRecord(this, recordNo);
		}

		public void UnlockRecord(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			((Locker)locker).UnlockRecord(this, recordNo);
		}
	}
}
