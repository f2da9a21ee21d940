#region Using Directives


#endregion

namespace Fenviria.TurboDBManaged
{
	internal delegate void BlobNeededEvent(int columnIndex);

	internal delegate void CalculationFunction(ArgumentCollection argumentList, DataValue value);

	internal delegate ScalarFunction CreationFunction(string name);

	internal delegate void ForeignKeysEvent(Table table, byte[] prevRecord, byte[] newRecord);

	/// <summary>
	/// The handler returns the text through the out parameter and must assign it before it returns.
	/// </summary>
	internal delegate void IndicationNeededEvent(int columnIndex, out string indication);

	/// <summary>
	/// negative is passed to the handler, which must assign value before it returns.
	/// </summary>
	internal delegate void PreparationFunction(ArgumentCollection argumentList, bool negative, out DataValue value);

	internal delegate void RecordNeededEvent();

#if TURBODB_OWN_DATA_TYPES
	public delegate void StateChangeEventHandler(object sender, StateChangeEventArgs e);
#endif

	public delegate void TurboDBPasswordNeededEventHandler(object sender, TurboDBPasswordNeededEventArgs e);

	/// <summary>
	/// The two values are read from byte arrays at the given offsets. param carries extra data
	/// chosen by the caller.
	/// </summary>
	internal delegate int ValueCompareEvent(byte[] value1, int offset1, byte[] value2, int offset2, object param);
}
