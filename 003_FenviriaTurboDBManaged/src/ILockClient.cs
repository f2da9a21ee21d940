/*
 * Contract for a party that gathers lock requests on lockers, acquires them together and releases
 * obtained or all locks. It also offers single lock operations: trying a write lock, releasing one
 * lock, and locking, unlocking or testing individual record numbers.
 */
namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ILockClient
  /// </summary>
  interface ILockClient {
    bool ActiveLocks { get; }
    void ClearLockRequests();
    void AddLockRequest(ILocker locker, LockType type);
    void AcquireLocks();
    void ReleaseObtainedLocks(bool onlyReads);
    void ReleaseAllLocks();
    bool TryAcquireWriteLock(ILocker locker);
    void ReleaseLock(ILocker locker, LockType type);
    bool IsRecordLocked(ILocker locker, int recordNo);
    void LockRecord(ILocker locker, int recordNo);
    void UnlockRecord(ILocker locker, int recordNo);
  }
}
