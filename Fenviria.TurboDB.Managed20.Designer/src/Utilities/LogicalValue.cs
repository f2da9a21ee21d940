namespace Fenviria.Utilities {
  /// <summary>
  /// Three-valued logic: the three static instances are the only valid values and are compared by
  /// reference.
  /// </summary>
  internal class LogicalValue {
    // logical representation of a boolean value
    internal static LogicalValue False = new LogicalValue();
    internal static LogicalValue True = new LogicalValue();
    // NULL-Wert (Unknown)
    internal static LogicalValue Unknown = new LogicalValue();

    #region logical functions


    ///<summary>
    /// Inverts the specified logical value
    ///</summary>
    internal static LogicalValue InvertLogicalValue(LogicalValue logicalValue) {
      if( logicalValue == True ) return False;
      else if( logicalValue == False ) return True;
      else return Unknown;
    }

    ///<summary>
    /// ampersand-method for the logical 'and'
    ///</summary>
    public static LogicalValue operator & (LogicalValue v1, LogicalValue v2) {
      // False dominates 'and': False & Unknown is False, True & Unknown is Unknown.
      if( v1 == False || v2 == False ) return False;
      else if( v1 == True && v2 == True ) return True;
      else return Unknown;
    }

    ///<summary>
    /// pipe-method for the logical 'or'
    ///</summary>
    public static LogicalValue operator | (LogicalValue v1, LogicalValue v2) {
      // True dominates 'or': True | Unknown is True, False | Unknown is Unknown.
      if( v1 == False && v2 == False ) return False;
      else if( v1 == True || v2 == True ) return True;
      else return Unknown;
    }

    #endregion // logical functions


    public override string ToString() {
      if( this == False ) return "LogicalValue.False";
      if( this == True ) return "LogicalValue.True";
      if( this == Unknown ) return "LogicalValue.Unknown";
      // Reached only for instances other than the three statics.
      return "Invalid logical value";
    }

  } // class LogicalValue
} // namespace Fenviria.Utilities
