/*
 * Declares ILocker with no members; Locker derives from it, and callers pass lockers around as
 * this type.
 */
namespace Fenviria.TurboDBManaged
{
	class ILocker
	{
	}
}
