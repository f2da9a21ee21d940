namespace Fenviria.Utilities
{
	#region IStringIterator interface
	/// <summary>
	/// <b>IStringIterator</b> represents a string.
	/// </summary>
	/// <remarks>
	/// This interface provides primitive support for online parsing of strings.
	/// </remarks>
	internal interface IStringIterator
	{
		/// <summary>
		/// Gets information about the overall length of the string.
		/// </summary>
		/// <value>Overall length of the string.</value>
		int Length
		{
			// Indexes passed to the indexer are expected to fall between 0 and Length - 1.
			get;
		}

		/// <summary>
		/// Gets an element of the string.
		/// </summary>
		/// <value>The string element.</value>
		char this[int index]
		{
			get;
		}
	}
	#endregion
}
