/*
 * Records the changes of one transaction in a stream as an undo log and later replays it
 * backwards. Each change appends a chunk holding a type byte (1 append, 2 replace, 3 delete), the
 * table name, the record number and, for replace and delete, the previous record and long values.
 * The chunk ends with an int giving its length without that int. ResetLog leaves only a leading
 * int 0, where the backward walk ends. After StartRollback the caller alternates
 * GetNextModification with the Get...Info call for the returned type, which reads the rest of the
 * chunk and seeks back to its start, so the next call finds the previous chunk's length just
 * before it.
 */
using System;
using System.Text;
using System.Data.Common;
using System.IO;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Holds the state of a transaction
    /// </summary>
    internal class Transaction : IModificationLog, IDisposable
    {

        private TransactionState state;           // transction state
        /// <summary>
        /// Created only by StartRollback over the writer's stream, so reads and writes share one
        /// stream position.
        /// </summary>
        private BinaryReader logReader;
        private BinaryWriter logWriter;

        internal Transaction(Stream logStream)
        {
            logWriter = new BinaryWriter(logStream);
            // Truncates whatever the stream held, so a log left in an existing file is discarded.
            ResetLog();
            state = TransactionState.Inactive;
        }

        internal TransactionState State
        {
            get
            {
                return state;
            }
        }

        internal void StartTransaction()
        {
            state = TransactionState.Running;
        }

        internal void StartRollback()
        {
            // The stream is still at the end of the last chunk, which is where the backward walk
            // starts.
            logReader = new BinaryReader(logWriter.BaseStream);
            state = TransactionState.Replaying;
        }

        internal void EndTransaction()
        {
            ResetLog();
            state = TransactionState.Inactive;
        }

        #region IModificationLog Members

        /// <summary>
        /// True only while Running, so it reports false during a rollback replay and between
        /// transactions.
        /// </summary>
        public bool Logging
        {
            get
            {
                return (state == TransactionState.Running);
            }
        }

        /// <summary>
        /// Only the record number is kept, because undoing an append only needs to know which
        /// record to delete.
        /// </summary>
        public void RecordAppended(string tableName, int recordNo, byte[] record, RecordBlob[] longValues)
        {
            long chunkStartPosition = this.logWriter.BaseStream.Position;
            this.logWriter.Write((byte)1);
            this.logWriter.Write(tableName);
            WriteRecordNo(recordNo);
            this.logWriter.Write((int)(this.logWriter.BaseStream.Position - chunkStartPosition));
        }

        /// <summary>
        /// Only the previous record and long values are written, which is what restoring the old
        /// state needs.
        /// </summary>
        public void RecordReplaced(string tableName, int recordNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues)
        {
            long chunkStartPosition = this.logWriter.BaseStream.Position;
            this.logWriter.Write((byte)2);
            this.logWriter.Write(tableName);
            WriteRecordNo(recordNo);
            WriteRecord(prevRecord);
            WriteLongValues(prevLongValues);
            this.logWriter.Write((int)(this.logWriter.BaseStream.Position - chunkStartPosition));
        }

        public void RecordDeleted(string tableName, int recordNo, byte[] record, RecordBlob[] longValues)
        {
            long chunkStartPosition = this.logWriter.BaseStream.Position;
            this.logWriter.Write((byte)3);
            this.logWriter.Write(tableName);
            WriteRecordNo(recordNo);
            WriteRecord(record);
            WriteLongValues(longValues);
            this.logWriter.Write((int)(this.logWriter.BaseStream.Position - chunkStartPosition));
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.logWriter.Close();
            if (this.logReader != null)
                this.logReader.Close();
        }

        #endregion

        /// <summary>
        /// Example: after one append of record 7 to table "T", the log holds int 0 at 0..3, then
        /// byte 1, "T" (2 bytes), int 7 and length 7, ending at 15. Here the seek reads 7 from 11,
        /// moves to 4 and reads type 1 and "T"; GetAppendInfo then returns to 4. The next call
        /// reads the leading 0 at 0, goes back to 0 and reads its first byte as type 0, which ends
        /// the rollback loop.
        /// </summary>
        internal byte GetNextModification(out string tableName)
        {
            byte modType;
            this.logReader.BaseStream.Seek(-4, SeekOrigin.Current);
            int chunkLength = this.logReader.ReadInt32();
            if (this.logReader.BaseStream.Position - chunkLength >= 0)
            {
                this.logReader.BaseStream.Seek(-chunkLength - 4, SeekOrigin.Current);
                modType = this.logReader.ReadByte();
                tableName = this.logReader.ReadString();
            }
            else
            {
                modType = 0;
                tableName = null;
            }
            return modType;
        }

        public void GetAppendInfo(out int recordNo, byte[] record, RecordBlob[] longValues)
        {
            recordNo = ReadRecordNo();
            record = null;
            longValues = null;
            // Reads the chunk's trailing length and seeks back over it and the chunk body, leaving
            // the position at the chunk start for the next GetNextModification.
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - 4, SeekOrigin.Current);
        }

        public void GetReplaceInfo(out int recordNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues)
        {
            recordNo = ReadRecordNo();
            // The record and long-value arrays are filled in place, so they must be long enough
            // for the logged length and count.
            ReadRecord(prevRecord);
            ReadLongValues(prevLongValues);
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - 4, SeekOrigin.Current);
        }

        public void GetDeleteInfo(out int recordNo, byte[] record, RecordBlob[] longValues)
        {
            recordNo = ReadRecordNo();
            ReadRecord(record);
            ReadLongValues(longValues);
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - 4, SeekOrigin.Current);
        }

        private void ResetLog()
        {
            this.logWriter.BaseStream.SetLength(0);
            // This leading zero is the end marker of the backward walk.
            this.logWriter.Write(0);
            this.logWriter.BaseStream.Flush();
        }

        private void WriteRecordNo(int recordNo)
        {
            this.logWriter.Write(recordNo);
        }

        private int ReadRecordNo()
        {
            return this.logReader.ReadInt32();
        }

        private void WriteRecord(byte[] record)
        {
            this.logWriter.Write(record.Length);
            this.logWriter.Write(record, 0, record.Length);
        }

        private void ReadRecord(byte[] record)
        {
            int length = this.logReader.ReadInt32();
            this.logReader.Read(record, 0, length);
        }

        private void WriteLongValues(RecordBlob[] longValues)
        {
            this.logWriter.Write(longValues.Length);
            for (int i = 0; i < longValues.Length; ++i)
            {
                // Each entry gets a tag byte: 1 is a memo written as a length-prefixed string, 2
                // is a blob written as its length and then its bytes, and 0 is neither.
                if (longValues[i].memo != null)
                {
                    this.logWriter.Write((byte)1);
                    this.logWriter.Write(longValues[i].memo.ToString());
                }
                else if (longValues[i].blob != null)
                {
                    this.logWriter.Write((byte)2);
                    this.logWriter.Write(longValues[i].blob.Length);
                    if (longValues[i].blob.Length > 0)
                        this.logWriter.Write(longValues[i].blob.Data, 0, longValues[i].blob.Length);
                }
                else
                {
                    this.logWriter.Write((byte)0);
                }
            }
        }

        private void ReadLongValues(RecordBlob[] longValues)
        {
            int longValuesCount = this.logReader.ReadInt32();
            for (int i = 0; i < longValuesCount; ++i)
            {
                byte memType = this.logReader.ReadByte();
                switch (memType)
                {
                    case 0:
                        // null
                        break;
                    case 1:
                        // memo
                        if (longValues[i].memo == null)
                            longValues[i].memo = new StringBuilder();
                        // Read values are appended to an existing memo or blob in the entry, and
                        // type 0 leaves the entry unchanged.
                        longValues[i].memo.Append(this.logReader.ReadString());
                        break;
                    case 2:
                        // blob
                        if (longValues[i].blob == null)
                            longValues[i].blob = new Blob();
                        int count = this.logReader.ReadInt32();
                        longValues[i].blob.Append(this.logReader.ReadBytes(count), 0, count);
                        break;
                    default:
                        throw new TurboDBException("Redo log contains wrong long value type");
                }
            }
        }
    }
}
