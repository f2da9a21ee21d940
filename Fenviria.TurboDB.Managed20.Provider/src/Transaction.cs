/*
 * Keeps an undo log of table changes in a stream so that a running transaction can be rolled back.
 * While Running, each IModificationLog callback appends one entry made of a type byte (1 append, 2
 * replace, 3 delete), the table name, the record number, and for replace and delete the previous
 * record and long values, followed by the entry's body length as an Int32. That trailing length
 * lets GetNextModification walk the log backwards from the end, newest entry first. The matching
 * Get...Info call then reads the rest of the entry and seeks back so the next step finds the
 * previous entry's length. Reader and writer share one stream and its position.
 */
using System;
using System.IO;
using System.Text;

namespace Fenviria.TurboDBManaged
{
    internal class Transaction : IModificationLog, IDisposable
    {
        /// <summary>
        /// Takes over the stream: ResetLog truncates it at once, and Dispose closes it through the
        /// writer.
        /// </summary>
        internal Transaction(Stream logStream)
        {
            this.logWriter = new BinaryWriter(logStream);
            this.ResetLog();
            this.state = TransactionState.Inactive;
        }

        internal TransactionState State { get { return state; } }

        internal void StartTransaction()
        {
            this.state = TransactionState.Running;
        }

        /// <summary>
        /// The reader is built on the writer's stream and inherits its position at the end of the
        /// log, so replay starts with the last entry.
        /// </summary>
        internal void StartRollback()
        {
            this.logReader = new BinaryReader(logWriter.BaseStream);
            this.state = TransactionState.Replaying;
        }

        /// <summary>
        /// Truncates the log back to its single leading zero word and returns to Inactive.
        /// </summary>
        internal void EndTransaction()
        {
            this.ResetLog();
            this.state = TransactionState.Inactive;
        }

        #region IModificationLog Members

        public bool Logging { get { return state == TransactionState.Running; } }

        /// <summary>
        /// An append entry holds only the table name and record number, and GetAppendInfo reads
        /// back just the number.
        /// </summary>
        public void RecordAppended(string tableName, int recordNo, byte[] record, RecordBlob[] longValues)
        {
            long sublogStart = logWriter.BaseStream.Position;

            logWriter.Write((byte)1);
            logWriter.Write(tableName);					// the table name
            this.WriteRecordNo(recordNo);				// record number 

            // store length of subtransaction log
            logWriter.Write((int)(logWriter.BaseStream.Position - sublogStart));
        }

        /// <summary>
        /// Only the previous record and long values are logged; the new ones are not written, which
        /// matches what GetReplaceInfo reads back.
        /// </summary>
        public void RecordReplaced(string tableName, int recordNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues)
        {
            long sublogStart = logWriter.BaseStream.Position;

            logWriter.Write((byte)2);
            logWriter.Write(tableName);					// the table name
            this.WriteRecordNo(recordNo);				// record number 
            this.WriteRecord(prevRecord);				// record values
            this.WriteLongValues(prevLongValues);		// long values

            // store length of subtransaction log
            logWriter.Write((int)(logWriter.BaseStream.Position - sublogStart));
        }

        public void RecordDeleted(string tableName, int recordNo, byte[] record, RecordBlob[] longValues)
        {
            long sublogStart = logWriter.BaseStream.Position;

            logWriter.Write((byte)3);
            logWriter.Write(tableName);					// the table name
            this.WriteRecordNo(recordNo);				// record number 
            this.WriteRecord(record);					// record values
            this.WriteLongValues(longValues);			// long values

            // store length of subtransaction log
            logWriter.Write((int)(logWriter.BaseStream.Position - sublogStart));
        }

        #endregion

        public void Dispose()
        {
            this.logWriter.Close();
            if (this.logReader != null) 
                this.logReader.Close();
        }

        /// <summary>
        /// Steps back over the trailing length of the entry that ends at the current position,
        /// moves to that entry's start, and returns its type and table name, leaving the position
        /// right after them for the Get...Info call. For an entry with a 20-byte body, the reader
        /// goes back 4 from its end, reads 20, and then goes back 24 to the type byte.
        /// </summary>
        internal byte GetNextModification(out string tableName)
        {
            byte result;
            this.logReader.BaseStream.Seek(-sizeof(int), SeekOrigin.Current);
            int subLogLength = this.logReader.ReadInt32();
            // At the leading zero word written by ResetLog the length read is 0, so the reader
            // returns to that word and reads 0 as the type and an empty name. The else branch
            // applies only when a length would point before the start of the stream.
            if (this.logReader.BaseStream.Position - subLogLength >= 0)
            {
                this.logReader.BaseStream.Seek(-subLogLength - sizeof(int), SeekOrigin.Current);
                result = this.logReader.ReadByte();
                tableName = this.logReader.ReadString();
            }
            else
            {
                result = 0;
                tableName = null;
            }
            return result;
        }

        /// <summary>
        /// Each Get...Info call reads the rest of the entry, then reads its trailing length and
        /// seeks back over the whole entry. That leaves the position at the entry's start, just
        /// after the previous entry's trailing length, ready for the next GetNextModification.
        /// </summary>
        public void GetAppendInfo(out int recordNo, byte[] record, RecordBlob[] longValues)
        {
            recordNo = this.ReadRecordNo();
            record = null;
            longValues = null;
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - sizeof(int), SeekOrigin.Current);
        }

        /// <summary>
        /// Fills the caller's prevRecord and prevLongValues; newRecord and newLongValues are left
        /// untouched, because the entry does not contain them.
        /// </summary>
        public void GetReplaceInfo(out int recordNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues)
        {
            recordNo = this.ReadRecordNo();
            this.ReadRecord(prevRecord);
            this.ReadLongValues(prevLongValues);
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - sizeof(int), SeekOrigin.Current);
        }

        public void GetDeleteInfo(out int recordNo, byte[] record, RecordBlob[] longValues)
        {
            recordNo = this.ReadRecordNo();
            this.ReadRecord(record);
            this.ReadLongValues(longValues);
            this.logReader.BaseStream.Seek(-this.logReader.ReadInt32() - sizeof(int), SeekOrigin.Current);
        }

        private void ResetLog()
        {
            this.logWriter.BaseStream.SetLength(0);

            // write an empty sublog to the log file 
            // to avoid an end of file error when rolling back
            // with an empty log
            this.logWriter.Write((int)0);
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

        /// <summary>
        /// The buffer must be at least as long as the logged record; bytes past the logged length
        /// keep their previous contents.
        /// </summary>
        private void ReadRecord(byte[] record)
        {
            int bytesCount = this.logReader.ReadInt32();
            this.logReader.Read(record, 0, bytesCount);
        }

        /// <summary>
        /// Each slot gets a tag byte: 1 for memo text written as a length-prefixed string, 2 for a
        /// blob written as an Int32 length plus its bytes, and 0 when neither is set. A slot with
        /// both set is logged as memo only.
        /// </summary>
        private void WriteLongValues(RecordBlob[] longValues)
        {
            this.logWriter.Write(longValues.Length);
            for (int i = 0; i < longValues.Length; i++)
            {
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

        /// <summary>
        /// Appends to existing memo and blob objects instead of replacing their contents, creating
        /// them when null. The array must have at least as many slots as were logged.
        /// </summary>
        private void ReadLongValues(RecordBlob[] longValues)
        {
            int valuesCount = this.logReader.ReadInt32();
            for (int i = 0; i < valuesCount; ++i)
            {
                int bytesCount;
                switch (this.logReader.ReadByte())
                {
                    case 0:
                        break;

                    case 1:
                        if (longValues[i].memo == null)
                            longValues[i].memo = new StringBuilder();
                        longValues[i].memo.Append(this.logReader.ReadString());
                        break;

                    case 2:
                        if (longValues[i].blob == null)
                            longValues[i].blob = new Fenviria.Utilities.Blob();
                        bytesCount = this.logReader.ReadInt32();
                        longValues[i].blob.Append(this.logReader.ReadBytes(bytesCount), 0, bytesCount);
                        break;

                    default:
                        throw new TurboDBException("Redo log contains wrong long value type");
                }
            }
        }

        #region private members

        private TransactionState state;
        private BinaryReader logReader;
        private BinaryWriter logWriter;

        #endregion
    }
}
