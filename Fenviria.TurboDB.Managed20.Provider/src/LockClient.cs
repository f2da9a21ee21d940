/*
 * Tracks one client's lock requests on many lockers and obtains them as a batch. While the client
 * is inactive, callers clear or add requests; AcquireLocks then polls until all are granted or the
 * pass limit runs out. While active, TryAcquireWriteLock adds locks and ReleaseLock drops them,
 * and the release methods end the active state. lockRequests stays sorted by locker hash code, and
 * lockEvents[i] is the wait event for lockRequests[i], which Locker sets through Signal. Nested
 * holds on one locker are counted, not taken twice.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenviria.TurboDBManaged {
	internal class LockClient : ILockClient {

		public LockClient(LockManager manager) {
			lockManager = manager;
		}

		public bool ActiveLocks {
			get { return active; }
		}


		/// <summary>
		/// Entries stay in the list with their hold counts, so held locks remain counted. Only the
		/// requested types go back to None, and pending event signals are dropped.
		/// </summary>
		public void ClearLockRequests() {
			if (active)
				throw new InvalidOperationException("Cannot clear lock requests in active state.");
			for (int i = 0; i < lockRequests.Count; i++) {
				lockRequests[i].type = LockType.None;
				if (i < lockEvents.Length)
					lockEvents[i].Reset();
			}
		}


		/// <summary>
		/// A locker not yet known is inserted at its sorted place. Repeated requests for one locker
		/// only raise the stored type in LockType's numeric order and never lower it.
		/// </summary>
		public void AddLockRequest(ILocker locker, LockType type) {
			if (active)
				throw new TurboDBException("Cannot add lock request to active locks");
			// Check whether there is already an object for the locker.
			int index = FindLocker(locker);
			if (index < 0)
				// There is no lock object for the locker.
				index = InsertLocker((Locker) locker);
			// Update the lock request for this locker.
			if (type > lockRequests[index].type) 
				lockRequests[index].type = type;
		}


		/// <summary>
		/// Each pass tries every request not yet granted in this call. A locker this client already
		/// holds is granted by raising its count without asking the locker again, and a read under
		/// a held write only counts the read. Requests granted in earlier passes are kept while
		/// waiting for the rest.
		/// </summary>
		public void AcquireLocks() {
			// Reset all lock states 
			for (int i = 0; i < lockRequests.Count; i++)
				lockRequests[i].obtained = false;
			// Allocate more exclusive events, if required.
			if (lockRequests.Count > lockEvents.Length) {
				lockEvents = new AutoResetEvent[lockRequests.Count + 10];
				for (int i = 0; i < lockEvents.Length; i++)
					lockEvents[i] = new AutoResetEvent(false);
			}
			// Mark this lock client active. This causes subsequent AddLock calles to fail.
			active = true;
			try {
				int attempts = 0;
                // The limit counts passes, with a sleep of at least 1 ms after each failed pass. A
                // successful pass breaks before the counter rises, so attempts equals
                // LockManager.LockingTimeOut only when every pass failed. Example: with a limit of
                // 3 and one locker held elsewhere, passes 0, 1 and 2 fail, and then the exception
                // is thrown.
                do {
                    bool ready = true;
                    for (int i = 0; i < lockRequests.Count; i++) {
                        if (lockRequests[i].obtained)
                            continue;
                        switch (lockRequests[i].type) {
                            case LockType.None:
                                break;
                            case LockType.Writing:
                                if (lockRequests[i].writeLocks > 0) {
                                    lockRequests[i].writeLocks++;
                                    lockRequests[i].obtained = true;
                                } else if (lockRequests[i].locker.TryAcquireWrite(this)) {
                                    lockRequests[i].writeLocks = 1;
                                    lockRequests[i].obtained = true;
                                } else
                                    ready = false;
                                break;
                            case LockType.Reading:
                                if ((lockRequests[i].writeLocks > 0) || (lockRequests[i].readLocks > 0)) {
                                    lockRequests[i].readLocks++;
                                    lockRequests[i].obtained = true;
                                } else if (lockRequests[i].locker.TryAcquireRead(this)) {
                                    lockRequests[i].readLocks = 1;
                                    lockRequests[i].obtained = true;
                                } else
                                    ready = false;
                                break;
                            default:
                                break;
                        }
                    }
                    if (ready)
                        break;
                    else {
                        Thread.Sleep(1);
                    }
                    attempts++;
                } while (attempts < LockManager.LockingTimeOut);
				if (attempts == LockManager.LockingTimeOut)
					throw new LockingException("Time out");
			} catch (Exception) {
				// On timeout or any failure, only the locks obtained in this call are given back,
				// and the client becomes inactive again before rethrowing.
				ReleaseObtainedLocks(false);
				active = false;
				throw;
			}
		}


		/// <summary>
		/// With onlyReads set, obtained write requests keep their locks but still lose the obtained
		/// flag. Either way the client leaves the active state.
		/// </summary>
		public void ReleaseObtainedLocks(bool onlyReads) {
			for (int i = 0; i < lockRequests.Count; i++)
				if (lockRequests[i].obtained) {
					if (!(onlyReads) || (lockRequests[i].type == LockType.Reading))
						ReleaseObtainedLock(lockRequests[i]);
					lockRequests[i].obtained = false;
				}
			active = false;
		}


		/// <summary>
		/// Gives each locker back once: as a write if any write is held, otherwise as a read,
		/// because a read taken under a write was only counted. All counts then go to zero.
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


        /// <summary>
        /// Adds a locker that is not yet registered while the client is active, and tries its write
        /// lock once without waiting. Returns whether the lock was granted.
        /// </summary>
        public bool TryAcquireWriteLock(ILocker locker) {
            if (!active)
                throw new TurboDBException("TryAcquireWriteLock only with active locks.");
            if (FindLocker(locker) >= 0)
                throw new TurboDBException("Locker already exists.");
            int index = InsertLocker((Locker)locker);
            lockRequests[index].type = LockType.Writing;
            // Make sure, a wait object exists 
            if (lockEvents.Length < lockRequests.Count) {
                // Unlike AcquireLocks, this copies the existing events, so waits already tied to
                // positions keep their events.
                AutoResetEvent[] newLockEvents = new AutoResetEvent[lockRequests.Count + 10];
                for (int i = 0; i < lockEvents.Length; i++)
                    newLockEvents[i] = lockEvents[i];
                for (int i = lockEvents.Length; i < newLockEvents.Length; i++)
                    newLockEvents[i] = new AutoResetEvent(false);
                lockEvents = newLockEvents;
            }
            // Move free wait object to index. 
            AutoResetEvent tmpHandle = lockEvents[lockEvents.Length - 1];
            // Inserting the entry shifted later requests one place to the right, so the events
            // move the same way and the spare last event fills the new position. Example: an
            // insert at 1 with [e0,e1,e2,e3] gives [e0,e3,e1,e2].
            for (int i = lockEvents.Length - 1; i > index; i--)
                lockEvents[i] = lockEvents[i - 1];
            lockEvents[index] = tmpHandle;
            if (lockRequests[index].writeLocks > 0) {
                lockRequests[index].writeLocks++;
                lockRequests[index].obtained = true;
            } else if (lockRequests[index].locker.TryAcquireWrite(this)) {
                lockRequests[index].writeLocks = 1;
                lockRequests[index].obtained = true;
            }
            return lockRequests[index].obtained;
        }


        /// <summary>
        /// Counted holds are decremented, and the locker is released only when the last hold goes.
        /// A final read release reaches the locker only if no write is held, which matches how
        /// AcquireLocks took the read.
        /// </summary>
        public void ReleaseLock(ILocker locker, LockType type) {
			if (!active)
				throw new TurboDBException("Locks are not active.");
			int index = FindLocker(locker);
			if (index < 0)
				throw new TurboDBException("Locker not found.");
			switch (type) {
			case LockType.None:
				return;
			case LockType.Writing:
				if (lockRequests[index].writeLocks > 1) {
					lockRequests[index].writeLocks--;
				} else {
					lockRequests[index].locker.ReleaseWrite(this);
					lockRequests[index].writeLocks = 0;
				}
				break;
			case LockType.Reading:
				if (lockRequests[index].readLocks > 1) {
					lockRequests[index].readLocks--;
				} else {
					if (lockRequests[index].writeLocks <= 0) {
						lockRequests[index].locker.ReleaseRead(this);
					}
					lockRequests[index].readLocks = 0;
				}
				break;
			default:
				return;
			}
		}


		/// <summary>
		/// The record methods require the locker to be registered with this client, then defer to
		/// Locker, which keeps record locks for all clients.
		/// </summary>
		public bool IsRecordLocked(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			return ((Locker) locker).IsRecordLocked(this, recordNo);
		}


		public void LockRecord(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			((Locker) locker).LockRecord(this, recordNo);
		}


		public void UnlockRecord(ILocker locker, int recordNo) {
			if (FindLocker(locker) < 0)
				throw new ArgumentException("Locker not found");
			((Locker) locker).UnlockRecord(this, recordNo);
		}

		#region Internals
		
		/// <summary>
		/// Waits on the event of the first request that is neither None nor granted; a value of -1
		/// waits without limit. Returns that request's index when signaled, or 258 when the wait
		/// times out.
		/// </summary>
		public int Wait(int milliSeconds) {
			int obtainedLockIndex;
			int i = 0; 
			while (i < lockRequests.Count && ((lockRequests[i].type == LockType.None) || lockRequests[i].obtained))
				i++;
			if (lockEvents[i].WaitOne(milliSeconds))
				obtainedLockIndex = i;
			else
				obtainedLockIndex = 258;
			return obtainedLockIndex;
		}


		/// <summary>
		/// The AutoResetEvent releases one wait and then resets itself.
		/// </summary>
		public void Signal(Locker locker) {
			int index = FindLocker(locker);
			lockEvents[index].Set();
		}


		#endregion

		#region Privates

		class LockInfo {
			public Locker locker;
			public int writeLocks;
			public int readLocks;
			public LockType type;
			public bool obtained;


			public LockInfo(Locker locker) {
				this.locker = locker;
			}
			
		}

		class LockInfoComparer : IComparer<LockInfo> {

			#region IComparer<LockInfo> Members

			/// <summary>
			/// Orders entries by locker hash code, the same key FindLocker searches by, with null
			/// entries sorted last.
			/// </summary>
			public int Compare(LockInfo x, LockInfo y) {
				if (x == null && y == null)
					return 0;
				else if (x == null)
					return 1;
				else if (y == null)
					return -1;
				else
					return x.locker.GetHashCode().CompareTo(y.locker.GetHashCode());
			}

			#endregion
		}

		private static LockInfoComparer lockInfoComparer = new LockInfoComparer();

		#region Locker Sorting
		/// <summary>
		/// Binary search by hash code: loIndex ends on the last entry whose hash is not greater
		/// than the locker's. On an equal hash it returns that index; otherwise it returns the
		/// negative complement of the insert position. Example: with hashes [5, 9], a search for 7
		/// ends with loIndex 0 and hiIndex 1, giving ~1, which is -2. A search for 3 ends with
		/// hiIndex 0 and returns -1.
		/// </summary>
		private int FindLocker(ILocker locker) {
			int loIndex = -1;
			int hiIndex = lockRequests.Count;
			while (hiIndex > loIndex + 1) {
				int midIndex = (loIndex + hiIndex) / 2;
				if (locker.GetHashCode() >= lockRequests[midIndex].locker.GetHashCode())
					loIndex = midIndex;
				else
					hiIndex = midIndex;
			}
			// Now loIndex+1 == hiIndex or loIndex == hiIndex == lockRequests.Count
			if (hiIndex <= 0)
				return -1;
			else if (loIndex >= lockRequests.Count) {
				return ~(lockRequests.Count);
			}
			else if (locker.GetHashCode() == lockRequests[loIndex].locker.GetHashCode()) {
				return loIndex;
			} else
				// Found a place to insert the new entry
				return ~hiIndex;
		}

		/// <summary>
		/// Undoes one counted hold of the request's type and tells the locker only when no hold of
		/// that kind remains. A read is passed on only when no write is held.
		/// </summary>
		void ReleaseObtainedLock(LockInfo lockState) {
			switch (lockState.type) {
			case LockType.None:
				break;
			case LockType.Writing:
				lockState.writeLocks--;
				if (lockState.writeLocks <= 0) {
					lockState.locker.ReleaseWrite(this);
				}
				break;
			case LockType.Reading:
				lockState.readLocks--;
				if (lockState.readLocks <= 0 && lockState.writeLocks <= 0) {
					lockState.locker.ReleaseRead(this);
				}
				break;
			default:
				break;
			}
		}


		/// <summary>
		/// Reuses a trailing entry whose locker is null, or else creates a new one. Callers insert
		/// only after FindLocker found no entry with the same hash, so BinarySearch yields the
		/// complement of the insert position.
		/// </summary>
		int InsertLocker(Locker locker) {
			LockInfo newLockInfo;
			if (lockRequests.Count > 0 && lockRequests[lockRequests.Count - 1].locker == null) {
				newLockInfo = lockRequests[lockRequests.Count - 1];
				lockRequests.RemoveAt(lockRequests.Count - 1);
				newLockInfo.locker = locker;
			} else
				newLockInfo = new LockInfo(locker);
			int index = lockRequests.BinarySearch(newLockInfo, lockInfoComparer);
			lockRequests.Insert(~index, newLockInfo);
			return ~index;
		}
		#endregion

		private LockManager lockManager;
		private List<LockInfo> lockRequests = new List<LockInfo>(10);
		/// <summary>
		/// Starts empty and grows on demand; position i belongs to lockRequests[i].
		/// </summary>
		private AutoResetEvent[] lockEvents = new AutoResetEvent[0];

		/// <summary>
		/// True from AcquireLocks until a release; while it is set, requests cannot be added or
		/// cleared.
		/// </summary>
		private bool active;

		#endregion

	}
}
