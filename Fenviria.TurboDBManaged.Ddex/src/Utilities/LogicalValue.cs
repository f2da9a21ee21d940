namespace Fenviria.Utilities
{
	/// <summary>
	/// Implementation of a three-level-logic.
	/// </summary>
	internal class LogicalValue
	{

		#region Logic operators
		/// <summary>
		/// AND-operator
		/// </summary>
		/// <param name="v1"></param>
		/// <param name="v2"></param>
		/// <returns></returns>
		public static LogicalValue operator &(LogicalValue v1, LogicalValue v2)
		{
			// A False operand decides the result even when the other is Unknown, so False &
			// Unknown yields False, not Unknown.
			if (v1 == LogicalValue.False || v2 == LogicalValue.False)
				return LogicalValue.False;
			// True only when both sides are True; any remaining mix with Unknown falls through to
			// Unknown.
			if (v1 == LogicalValue.True && v2 == LogicalValue.True)
				return LogicalValue.True;
			return LogicalValue.Unknown;
		} // operator &
	
		/// <summary>
		/// OR-operator
		/// </summary>
		/// <param name="v1"></param>
		/// <param name="v2"></param>
		/// <returns></returns>
		public static LogicalValue operator |(LogicalValue v1, LogicalValue v2)
		{
			if (v1 == LogicalValue.False && v2 == LogicalValue.False)
				return LogicalValue.False;
			// A True operand decides the result even when the other is Unknown, so True | Unknown
			// yields True.
			if (v1 == LogicalValue.True || v2 == LogicalValue.True)
				return LogicalValue.True;
			return LogicalValue.Unknown;
		} // operator |

		#endregion


		#region Logical value
		/// <summary>
		/// Gets the negation of a logical value.
		/// </summary>
		/// <param name="logicalValue"></param>
		/// <returns></returns>
		internal static LogicalValue InvertLogicalValue(LogicalValue logicalValue)
		{
			// Values are compared by reference, so only the three static instances are recognized;
			// any other instance inverts to Unknown.
			if (logicalValue == LogicalValue.True)
				return LogicalValue.False;
			if (logicalValue == LogicalValue.False)
				return LogicalValue.True;
			return LogicalValue.Unknown;
		} // InvertLogicalValue		
		#endregion

		#region ToString
		public override string ToString()
		{
			// Reference comparison again: a LogicalValue created elsewhere reports "Invalid
			// logical value".
			if (this == LogicalValue.False)
				return "LogicalValue.False";
			else if (this == LogicalValue.True)
				return "LogicalValue.True";
			else if (this == LogicalValue.Unknown)
				return "LogicalValue.Unknown";
			else
				return "Invalid logical value";
		} // ToString 
		#endregion


		#region Public logical values
		/// <summary>
		/// Logical value False.
		/// </summary>
		internal static LogicalValue False = new LogicalValue();
		/// <summary>
		/// Logical value True.
		/// </summary>
		internal static LogicalValue True = new LogicalValue();
		/// <summary>
		/// Logical value Unknown.
		/// </summary>
		internal static LogicalValue Unknown = new LogicalValue();
		#endregion
	} // class LogicalValue
}
