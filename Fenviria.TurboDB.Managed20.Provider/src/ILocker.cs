/*
 * Empty class; LockClient takes lockers as this type and casts them to Locker.
 */
namespace Fenviria.TurboDBManaged {
	internal class ILocker {
	}

}
