/*
 * Compares two byte arrays from given offsets, with an extra parameter, returning an int.
 */
namespace Fenviria.TurboDBManaged {
  delegate int ValueCompareEvent(byte[] value1, int offset1, byte[] value2, int offset2, object param);
}
