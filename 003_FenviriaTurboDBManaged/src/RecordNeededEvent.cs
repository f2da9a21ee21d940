/*
 * Parameterless callback with no result that signals a record is needed.
 */
namespace Fenviria.TurboDBManaged {
  delegate void RecordNeededEvent();
}
