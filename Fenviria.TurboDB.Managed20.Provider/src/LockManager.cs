/*
 * Keeps a registry of named lockers, each stored under its current name, and hands out clients
 * bound to this manager. Changes and most lookups lock the dictionary itself. ILocker arguments
 * are cast to Locker, so another implementation throws InvalidCastException. Removal refuses
 * lockers still in use.
 */
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
    internal class LockManager {
        private Dictionary<string, Locker> lockers = new Dictionary<string,Locker>(100);

        public ILockClient CreateClient() {
            return new LockClient(this);
        }


        public ILocker AddLocker(string name) {
            ILocker result;
            lock (lockers) {
                result = new Locker(name);
                // Dictionary.Add throws ArgumentException if the name is already registered, so
                // duplicate names are rejected.
                lockers.Add(name, (Locker)result);
            }
            return result;
        }


        public void RemoveLocker(string name) {
            lock (lockers) {
                Locker locker;
                // A missing name and a null entry both count as not found.
                if (!lockers.TryGetValue(name, out locker) || locker == null) throw new Exception("Locker not found.");
                if (locker.IsInUse) throw new Exception("Locker is in use.");
                lockers.Remove(name);
            }
        }

        internal ILocker FindLocker(string name) {
            lock (lockers) {
                // Unlike GetLocker, a missing name surfaces as KeyNotFoundException from the
                // indexer.
                return lockers[name];
            }
        }

        public void RemoveLocker(ILocker locker) {
            lock (lockers) {
                // ContainsValue scans every entry; the entry is then removed by the locker's own
                // Name.
                if (!lockers.ContainsValue((Locker)locker)) throw new Exception("Locker not found.");
                if (((Locker)locker).IsInUse) throw new Exception("Locker is in use.");
                lockers.Remove(((Locker)locker).Name);
            }
        }

        public void RenameLocker(ILocker locker, string newName) {
            lock (lockers) {
                if (!lockers.ContainsKey(((Locker)locker).Name))
                    throw new LockingException(string.Format("Locker '{0}' does not exist.", ((Locker)locker).Name));
                else if(lockers.ContainsKey(newName))
                    throw new LockingException(string.Format("Cannot rename locker to '{0}', the name is already taked.", newName));
                // Remove, rename and re-add happen under one lock so no caller sees the locker
                // missing or under its old key; the checks above ensure the new key is free.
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
            Locker locker;
            lock (lockers) {
                if (!lockers.TryGetValue(name, out locker)) {
                    throw new TurboDBException("Locker not found.");
                }
            }
            return locker;
        }

        public bool DetectDeadlock() {
            return false;
        }

        public bool IsReaderDeadlock(LockClient client) {
            return false;
        }

        public static int DeadlockCheckTime = 10000;
        public static int LockingTimeOut = 10000;
    }
}
