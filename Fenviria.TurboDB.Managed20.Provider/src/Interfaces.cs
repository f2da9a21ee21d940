#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;

#endregion

namespace Fenviria.TurboDBManaged
{
	internal interface ICatalogServices
	{
		Tablespace Tablespace { get; }
		Tablespace TempTablespace { get; }
		SqlParser GetParser();
		ISessionServices SessionServices { get; }
		Table GetTable(string name, bool forWriting);
		void LinkTable(Table table, ForeignKey foreignKey, bool force);
		void LinkTable(Table table, LinkColumnDefinition linkColDef, bool force);
		void SetupLink(Table table, LinkColumnDefinition linkColumnDefinition);
		void SetupForeignKey(Table table, ForeignKey foreignKey);
		void CheckForeignKeys(Table table, byte[] prevRecord, byte[] newRecord);
		void AdjustForeignKeys(Table table, byte[] prevRecord, byte[] newRecord);
	}

#if TURBODB_OWN_DATA_TYPES
	public interface ICloneable
	{
		object Clone();
	}
#endif

	/// <summary>
	/// A cursor is disposable and forward-only: MoveFirst starts the scan and MoveNext continues
	/// it. Both return false when no row is available.
	/// </summary>
	internal interface ICursor : ITable, IDisposable
	{
		FieldList Fields { get; }
		bool MoveFirst();
		bool MoveNext();
	}

	internal interface IExpressionNode
	{
		bool IsLiteral { get; }
	}

	internal interface IExpressionVisitor
	{
		bool Perform(object node);
	}

	/// <summary>
	/// Fields are looked up by scope name together with field name, so equal column names in
	/// different scopes stay apart.
	/// </summary>
	internal interface IFields : IEnumerable<Field>
	{
		Field Find(string scopeName, string name);
	}

	/// <summary>
	/// The new Clone hides ICloneable.Clone and returns the typed node.
	/// </summary>
	internal interface IFulltextExpressionNode : ICloneable
	{
		new IFulltextExpressionNode Clone();
		string Text { get; }
		/// <summary>
		/// result is passed by reference, so the implementation may replace the RowSet instance,
		/// not only change its contents.
		/// </summary>
		void Evaluate(FulltextIndex fulltextIndex, ref RowSet result);
		bool FindNext();
		int CurrentRecordNo { get; }
		bool TestRecord(int recNo);
	}

	internal interface ILockClient
	{
		bool ActiveLocks { get; }
		void ClearLockRequests();
		void AddLockRequest(ILocker locker, LockType type);
		void AcquireLocks();
		/// <summary>
		/// The flag selects releasing only read locks, leaving write locks in place.
		/// </summary>
		void ReleaseObtainedLocks(bool onlyReads);
		void ReleaseAllLocks();
		bool TryAcquireWriteLock(ILocker locker);
		void ReleaseLock(ILocker locker, LockType type);
		bool IsRecordLocked(ILocker locker, int recordNo);
		void LockRecord(ILocker locker, int recordNo);
		void UnlockRecord(ILocker locker, int recordNo);
	}

	internal interface IModificationLog
	{
		bool Logging { get; }
		/// <summary>
		/// Each change is logged with its table name, record number, the raw record and its long
		/// values. A replace passes both the previous and the new state.
		/// </summary>
		void RecordAppended(string tableName, int recNo, byte[] record, RecordBlob[] longValues);
		void RecordReplaced(string tableName, int recNo, byte[] prevRecord, RecordBlob[] prevLongValues, byte[] newRecord, RecordBlob[] newLongValues);
		void RecordDeleted(string tableName, int recNo, byte[] record, RecordBlob[] longValues);
	}

	internal interface ISessionServices
	{
		CultureInfo CultureInfo { get; }
	}

	internal interface ITable
	{
		int ColumnCount { get; }
		int KeyCount { get; }
		Key PrimaryKey { get; }
		IEnumerable<Key> Keys { get; }
	}

	internal interface ITableExpressionVisitor
	{
		/// <summary>
		/// Traverse visits a node's children only when Perform returns true, so returning false
		/// prunes that subtree.
		/// </summary>
		bool Perform(TableExpressionNode tableExpression);
	}
}
