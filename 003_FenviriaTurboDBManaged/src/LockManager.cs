/*
 * Holds the named lockers in a dictionary guarded by locking on it, and creates LockClient
 * instances bound to this manager. It also supplies the static LockingTimeOut that
 * LockClient.AcquireLocks uses as its count of 1 ms retry passes.
 */
using System;
using System.Collections.Generic;


namespace Fenviria.TurboDBManaged
{
	class LockManager
	{
		Dictionary<string, Locker> lockers = new Dictionary<string, Locker>(100);

        public static int DeadlockCheckTime = 10000;
        public static int LockingTimeOut = 10000;

		public ILockClient CreateClient() {
			return new LockClient(this);
		}

		public ILocker AddLocker(string name) {
			ILocker res;
			lock (lockers) {
				res = new Locker(name);
				// Dictionary.Add throws ArgumentException when the name already exists.
				lockers.Add(name, (Locker)res);
			}
			return res;
		}

		public void RemoveLocker(string name) {
			lock (lockers) {
				// The indexer throws KeyNotFoundException for an unknown name.
				Locker locker = lockers[name];
				if (locker == null)
					throw new Exception("Locker not found.");
				// A locker with holders or queued clients cannot be removed.
				if (locker.IsInUse)
					throw new Exception("Locker is in use.");
				lockers.Remove(name);
			}
		}

		internal ILocker FindLocker(string name) {
			ILocker res;
			lock (lockers) {
				res = lockers[name];
			}
			return res;
		}

		public void RemoveLocker(ILocker locker) {
			lock (lockers) {
				// ContainsValue scans every locker.
				if (!lockers.ContainsValue((Locker)locker))
					throw new Exception("Locker not found.");
				if (((Locker)locker).IsInUse)
					throw new Exception("Locker is in use.");
				lockers.Remove(((Locker)locker).Name);
			}
		}

		public void RenameLocker(ILocker locker, string newName) {
			lock (lockers) {
				if (!lockers.ContainsKey(((Locker)locker).Name))
					throw new LockingException(string.Format("Locker '{0}' does not exist.", ((Locker)locker).Name));
				if (lockers.ContainsKey(newName))
					throw new LockingException(string.Format("Cannot rename locker to '{0}', the name is already taked.", newName));

				// The entry is removed under the old name and re-added under the new one, so the
				// key always matches the locker's Name.
				lockers.Remove(((Locker)locker).Name);
				((Locker)locker).Rename(newName);
				lockers.Add(((Locker)locker).Name, (Locker)locker);
			}
		}

		public bool ContainsLocker(string name) {
			return lockers.ContainsKey(name);
		}

		public bool ContainsLocker(ILocker locker) {
			return lockers.ContainsValue((Locker)locker);
		}

		public ILocker GetLocker(string name) {
			Locker res;
			lock (lockers) {
				if (!lockers.TryGetValue(name, out res))
					throw new TurboDBException("Locker not found.");
			}
			return res;
		}

		public bool DetectDeadlock() {
			return false;
		}

		public bool IsReaderDeadlock(LockClient client) {
			// no transactions, lockers can have no deadlock
			return false;
		}
	}
}
