/*
 * Declares the enumerations shared across the engine: column types, table levels, lock,
 * transaction, value, index and table states, query quantifiers, built-in function identifiers,
 * flush modes and repair options. Every member has an explicit value, and most enumerations count
 * up from zero without gaps, so zero is also the default of an uninitialized variable. Only
 * IndexOptions and RepairOptions are bit flags.
 */
using System;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Values run from 0 to 19 with no gaps, and a default-initialized TurboDBType reads as Unknown.
  /// </summary>
  public enum TurboDBType {
    Unknown = 0,
    String = 1,
    SmallInt = 2,
    Float = 3,
    Byte = 4,
    Boolean = 5,
    Date = 6,
    Memo = 7,
    Enum = 8,
    AutoInc = 9,
    Link = 10,
    Blob = 11,
    Relation = 12,
    Time = 13,
    Integer = 14,
    DateTime = 15,
    WideString = 16,
    WideMemo = 17,
    LargeInt = 18,
    Guid = 19
  }

  public enum TurboDBTableLevel {
    /// <summary>
    /// Numbering starts at zero, so each value is its level number minus one; for example, Level3
    /// is 2.
    /// </summary>
    Level1 = 0,
    Level2 = 1,
    Level3 = 2,
    Level4 = 3,
    Level5 = 4
  }

  enum LockType {
    None = 0,
    Reading = 1,
    Writing = 2
  }

  enum TransactionState {
    Inactive = 0,
    Running = 1,
    Replaying = 2
  }

  enum Quantifier {
    None = 0,
    Any = 1,
    All = 2
  }

  /// <summary>
  /// Identifiers run from 0 to 47 with no gaps, and a default-initialized FunctionType reads as
  /// Unknown.
  /// </summary>
  enum FunctionType {
    Unknown = 0,
    Min = 1,
    Max = 2,
    Sum = 3,
    Count = 4,
    Avg = 5,
    Abs = 6,
    ArcTan = 7,
    Asc = 8,
    Cast = 9,
    Char_Length = 10,
    Chr = 11,
    CombineDateTime = 12,
    Cos = 13,
    Current_Date = 14,
    Current_Time = 15,
    Current_Timestamp = 16,
    CurrentRecordId = 17,
    Day = 18,
    Exchange = 19,
    Exp = 20,
    Extract = 21,
    FillStr = 22,
    Frac = 23,
    Int = 24,
    LeftStr = 25,
    Length = 26,
    Log = 27,
    Lower = 28,
    LTrim = 29,
    Month = 30,
    Now = 31,
    NTimes = 32,
    NullIf = 33,
    Pos = 34,
    RightStr = 35,
    Round = 36,
    RTrim = 37,
    Scan = 38,
    Sin = 39,
    Sqrt = 40,
    StdDev = 41,
    SubString = 42,
    Today = 43,
    Upper = 44,
    Week = 45,
    WeekDayNo = 46,
    Year = 47
  }

  /// <summary>
  /// Empty is zero, so a default ValueState is Empty rather than Null.
  /// </summary>
  enum ValueState {
    Empty = 0,
    Null = 1,
    Set = 2
  }

  [Flags]
  enum IndexOptions {
    /// <summary>
    /// Calculated has no bits set, so it equals a default IndexOptions value.
    /// </summary>
    Calculated = 0x0000
  }

  enum IndexState {
    Closed = 0,
    Open = 1,
    Defect = 2
  }

  enum TermType {
    Factor = 0,
    Product = 1,
    Quotient = 2,
    Modulo = 3,
    Division = 4
  }

  enum IndexResult {
    NotFound = 0,
    OutOfIndex = 1,
    Found = 2,
    Exact = 3
  }

  enum TableState {
    Closed = 0,
    Open = 1,
    Defect = 2
  }

  enum StorageType {
    Normal = 0,
    Directory = 1
  }

  public enum TurboDBFlushMode {
    Secure = 0,
    Fast = 1
  }

  public enum TurboDBLockType {
    Read = 0,
    Write = 1
  }

  public enum TurboDBDatabaseType {
    SingleFile = 0,
    Directory = 1
  }

  /// <summary>
  /// These flags combine with the bitwise OR operator; for example, ErasePreviousBackup |
  /// DeleteCorruptedRows is 0x0003, while Default, which is zero, requests neither.
  /// </summary>
  [Flags]
  public enum RepairOptions {
    Default = 0x0000,
    /// <summary>
    /// Removes the existing backup
    /// </summary>
    ErasePreviousBackup = 0x0001,
    /// <summary>
    /// Deletes all records that cause inconsistencies
    /// </summary>
    DeleteCorruptedRows = 0x0002
  }

}
