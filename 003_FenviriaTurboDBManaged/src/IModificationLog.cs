/*
 * Receives each appended, replaced or deleted record with its table name, record number, raw bytes
 * and long values, and gets both versions for a replacement.
 */
namespace Fenviria.TurboDBManaged {
  interface IModificationLog {
    bool Logging { get; }
    void RecordAppended(string tableName, int recNo, byte[] record, RecordBlob[] longValues);
    void RecordReplaced(string tableName, int recNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues);
    void RecordDeleted(string tableName, int recNo, byte[] record, RecordBlob[] longValues);
  }
}
