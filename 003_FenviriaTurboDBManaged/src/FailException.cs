using System;
using System.Data.Common;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Exception for internal errors of the database engine.
	/// </summary>
	public class TurboDBInternalException : Exception
	{
		/// <summary>
		/// Creating the exception logs it as an error, even if it is never thrown.
		/// </summary>
		internal TurboDBInternalException(string message)
			: base(message)
		{
			Log.LogError("Internal error: {0}", message);
		}
	}

	/// <summary>
	/// Exceptions that are expected to occur in regular operation and that should be handled in an appropriate manner.
	/// </summary>
	/// <remarks>
	/// Use exceptions for <i>boundary conditions</i> violations and <i>error conditions</i>. 
	/// Exceptions mark a condition that can happen only in an abnormal program state and therefore should not be handled in regular code.
	/// For example, there should never be a NullReferenceException or an IndexOutOfRange exception when using a function correctly.
	/// 
	/// Use return values and well-defined <b>ErrorCodes</b> for <i>exceptions</i> a function user needs to be aware of 
	/// and to handle accordingly.
	/// </remarks>
	public class TurboDBException : DbException
	{
		/// <summary>
		/// Exception for messaging a fail condition
		/// </summary>
		/// <param name="message">Message to describe the error condition</param>
		internal TurboDBException(string message)
			: base(message)
		{
			// Every constructor logs a warning when the exception is created, not when it is
			// thrown.
			Log.LogWarning("Exception: {0}", message);
		}


		/// <summary>
		/// Exception for messaging a fail condition
		/// </summary>
		/// <param name="message">Message to describe the error condition</param>
		/// <param name="innerException">Inner exception that needs to be wrapped</param>
		internal TurboDBException(string message, Exception innerException)
			: base(message, innerException)
		{
			Log.LogWarning("Exception: {0}", message);
		}


		/// <summary>
		/// Exception for messaging a fail condition
		/// </summary>
		/// <param name="format">String with string.Format() format tags for the given arguments</param>
		/// <param name="innerException">Inner exception that needs to be wrapped</param>
		/// <param name="args">Arguments to insert into the format string</param>
		internal TurboDBException(string format, Exception innerException, params object[] args)
			: base( string.Format(format, args), innerException)
		{
			// The inner message is appended to the format string before formatting, so it must not
			// contain unmatched braces.
			if (innerException != null)
				Log.LogWarning(format + ": " + innerException.Message, args);
			else
				Log.LogWarning(format, args);
		}
	}

	/// <summary>
	/// Base exception class for storage exceptions.
	/// </summary>
	public class TurboDBStorageException : TurboDBException
	{
		internal TurboDBStorageException(string message, Exception innerException, params object[] args)
			: base(message, innerException, args)
		{ }
	}

	/// <summary>
	/// Base exception class for cuncurrency exceptions.
	/// </summary>
	public class TurboDBConcurrencyException : TurboDBException
	{
		internal TurboDBConcurrencyException(string message, Exception innerException, params object[] args)
			: base(message, innerException, args)
		{ }
	}

	/// <summary>
	/// Base exception class for constraint exceptions.
	/// </summary>
	public class TurboDBConstraintException : TurboDBException
	{
		internal TurboDBConstraintException(string message, Exception innerException, params object[] args)
			: base(message, innerException, args)
		{ }
	}

	/// <summary>
	/// Base exception class for boundary exceptions.
	/// </summary>
	public class TurboDBBoundaryException : TurboDBException
	{
		internal TurboDBBoundaryException(string message, Exception innerException, params object[] args)
			: base(message, innerException, args)
		{ }
	}

	/// <summary>
	/// Exception thrown if a protected database object is accessed with a wrong password.
	/// </summary>
	public class TurboDBEncryptionException : TurboDBException
	{
		private string objectName;

		/// <summary>
		/// The object name is kept so that callers can tell which object rejected the password.
		/// </summary>
		internal TurboDBEncryptionException(string objectName)
			: base(string.Format("The database object '{0}' cannot be accessed because it is protected and the given password is not correct.", objectName))
		{
			this.objectName = objectName;
		}

		internal string ObjectName
		{
			get { return this.objectName; }
		}
	}
}
