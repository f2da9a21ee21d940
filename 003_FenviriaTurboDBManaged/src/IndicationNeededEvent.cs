/*
 * Callback that supplies an indication string for a column index.
 */
namespace Fenviria.TurboDBManaged {
  delegate void IndicationNeededEvent(int columnIndex, out string indication);
}
