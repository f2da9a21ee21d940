/*
 * Defines three selection values with the explicit numbers 0, 1 and 2.
 */
namespace Fenviria.TurboDBManaged.Design {
	public enum Selection {
		Field1 = 0,
		Field2 = 1,
		Field3 = 2,
	}
}
