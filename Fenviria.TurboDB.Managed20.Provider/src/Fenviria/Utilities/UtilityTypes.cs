/*
 * Declares an internal list of encryption algorithm names, an interface that gives indexed
 * read-only access to characters along with a length, and a public logging delegate that receives
 * a timestamp, a level and a message.
 */
#region Using Directives

using System;

#endregion

namespace Fenviria.Utilities
{
	internal enum EncryptionAlgorithm
	{
		Default,
		None,
		Protection,
		Classic,
		Fast,
		Blowfish,
		Rijndael
	}

	internal interface IStringIterator
	{
		int Length { get; }
		char this[int index] { get; }
	}

	public delegate void TurboDBLogEvent(DateTime timestamp, TurboDBLogLevel level, string message);
}
