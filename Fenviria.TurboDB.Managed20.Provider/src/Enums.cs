#region Using Directives

using System;

#endregion

namespace Fenviria.TurboDBManaged
{
#if TURBODB_OWN_DATA_TYPES
	internal enum BlobFileState
	{
		Close,
		Open,
		Defect
	}
#endif

	/// <summary>
	/// Flag values are powers of two, so options combine with bitwise OR; for example Fixed |
	/// Nullable is 36.
	/// </summary>
	[Flags]
	internal enum ColumnOptions
	{
		None = 0,
		Calculated = 1,
		HasRange = 2,
		Fixed = 4,
		HasUndefFlag = 8,
		Internal = 16,
		Nullable = 32,
		Extra = 64,
		Enhanced = 128
	}

#if TURBODB_OWN_DATA_TYPES
	[Flags]
	public enum CommandBehavior
	{
		Default = 0,
		SingleResult = 1,
		SchemaOnly = 2,
		KeyInfo = 4,
		SingleRow = 8,
		SequentialAccess = 16,
		CloseConnection = 32
	}
#endif

#if TURBODB_OWN_DATA_TYPES
	public enum CommandType
	{
		Text,
		StoredProcedure,
		TableDirect
	}
#endif

	[Flags]
	internal enum CompareOptions
	{
		/// <summary>
		/// CaseInsensitive is the only flag; Default (0) means a case-sensitive comparison.
		/// </summary>
		Default = 0,
		CaseInsensitive = 1
	}

	internal enum CompareResult
	{
		Less,
		Equal,
		Greater,
		/// <summary>
		/// Undefined is a fourth outcome apart from Less, Equal and Greater.
		/// </summary>
		Undefined
	}

#if TURBODB_OWN_DATA_TYPES
	internal enum ComparisonOperator
	{
		IsNull,
		Equal,
		Unequal,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		Between,
		Like,
		In,
		Exists
	}
#endif

#if TURBODB_OWN_DATA_TYPES
	[Flags]
	public enum ConnectionState
	{
		Closed,
		Open,
		Connecting,
		Executing,
		Fetching,
		Broken
	}
#endif

#if TURBODB_OWN_DATA_TYPES
	public enum DataRowVersion
	{
		Original,
		Current,
		Proposed,
		Default
	}
#endif

	public enum EncryptionType
	{
		Unknown,
		Default,
		None,
		Simple,
		Fast,
		AES,
		Rijndael
	}

	internal enum ExpressionType
	{
		Term,
		Sum,
		Concatenation,
		Difference
	}

	internal enum FunctionType
	{
		Unknown,
		Min,
		Max,
		Sum,
		Count,
		Avg,
		Abs,
		ArcTan,
		Asc,
		Cast,
		Char_Length,
		Chr,
		CombineDateTime,
		Cos,
		Current_Date,
		Current_Time,
		Current_Timestamp,
		CurrentRecordId,
		Day,
		Exchange,
		Exp,
		Extract,
		FillStr,
		Frac,
		Int,
		LeftStr,
		Length,
		Log,
		Lower,
		LTrim,
		Month,
		Now,
		NTimes,
		NullIf,
		Pos,
		RightStr,
		Round,
		RTrim,
		Scan,
		Sin,
		Sqrt,
		StdDev,
		SubString,
		Today,
		Upper,
		Week,
		WeekDayNo,
		Year
	}

	[Flags]
	internal enum IndexOptions
	{
		Calculated = 0
	}

	/// <summary>
	/// The members are declared from the weakest outcome (NotFound) to the strongest (Exact).
	/// </summary>
	internal enum IndexResult
	{
		NotFound,
		OutOfIndex,
		Found,
		Exact
	}

	internal enum IndexState
	{
		Closed,
		Open,
		Defect
	}

#if TURBODB_OWN_DATA_TYPES
	public enum IsolationLevel
	{
		Uspecified,
		Chaos,
		ReadUncommited,
		ReadCommitted,
		RepeatableRead,
		Serializable,
		Snapshot
	}
#endif

	internal enum LockType
	{
		None,
		Reading,
		Writing
	}

#if TURBODB_OWN_DATA_TYPES
	public enum ParameterDirection
	{
		Input,
		Output,
		InputOutput,
		ReturnValue
	}
#endif

	internal enum Quantifier
	{
		None,
		Any,
		All
	}

	/// <summary>
	/// These are bit flags; ErasePreviousBackup | DeleteCorruptedRows is 3.
	/// </summary>
	[Flags]
	public enum RepairOptions
	{
		Default = 0,
		ErasePreviousBackup = 1,
		DeleteCorruptedRows = 2
	}

	internal enum StorageType
	{
		Normal,
		Directory
	}

	internal enum TableState
	{
		Closed,
		Open,
		Defect
	}

	internal enum TermType
	{
		Factor,
		Product,
		Quotient,
		Modulo,
		Division
	}

	internal enum TransactionState
	{
		Inactive,
		Running,
		Replaying
	}

	public enum TurboDBDatabaseType
	{
		SingleFile,
		Directory
	}

	public enum TurboDBFlushMode
	{
		Secure,
		Fast
	}

	public enum TurboDBLockType
	{
		Read,
		Write
	}

	public enum TurboDBTableLevel
	{
		Level1,
		Level2,
		Level3,
		Level4,
		Level5
	}

	/// <summary>
	/// Members take implicit values in declaration order, so inserting a member shifts every later
	/// value.
	/// </summary>
	public enum TurboDBType
	{
		Unknown,
		String,
		SmallInt,
		Float,
		Byte,
		Boolean,
		Date,
		Memo,
		Enum,
		AutoInc,
		Link,
		Blob,
		Relation,
		Time,
		Integer,
		DateTime,
		WideString,
		WideMemo,
		LargeInt,
		Guid
	}

#if TURBODB_OWN_DATA_TYPES
	public enum UpdateRowSource
	{
		None,
		OutputParameters,
		FirstReturnedRecord,
		Both
	}
#endif

	/// <summary>
	/// Empty and Null are separate states, and a value counts as assigned only in Set.
	/// </summary>
	internal enum ValueState
	{
		Empty,
		Null,
		Set
	}
}
