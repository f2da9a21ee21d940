/*
 * Callback that produces a DataValue from arguments and a negation flag.
 */
namespace Fenviria.TurboDBManaged {
  delegate void PreparationFunction(ArgumentCollection argumentList, bool negative, out DataValue value);
}
