/*
 * Gives read-only access to a sequence of characters by index, together with its length.
 */
namespace Fenviria.Utilities {

	internal interface IStringIterator {
		int Length { get; }
		char this[int index] { get; }
	}

}
