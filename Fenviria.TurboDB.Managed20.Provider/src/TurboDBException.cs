using System;
using System.Data.Common;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
#if TURBODB_OWN_DATA_TYPES
	public class DbException : Exception
	{
		public DbException(string message)
			: base(message) {
		}
		public DbException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
#endif


	public class TurboDBException : DbException {
		internal TurboDBException(string message)
			: base(message) {
			Log.LogWarning("Exception: {0}", message);
		}

		internal TurboDBException(string message, Exception innerException)
			: base(message, innerException) {
			Log.LogWarning("Exception: {0}", message);
		}

		internal TurboDBException(string format, Exception innerException, params object[] args)
			: base(string.Format(format, args), innerException) {
			if (innerException != null)
				Log.LogWarning(format + ": " + innerException.Message, args);
			else
				Log.LogWarning(format, args);
		}
	}

	internal class TurboDBConstraintViolationException : TurboDBException {
		private string constraintName;
		private string constraintText;

		internal TurboDBConstraintViolationException(string name, string text, Exception innerException)
			: base(string.IsNullOrEmpty(name) ? string.Format("Constraint '{0}' violated", text) : string.Format("Constraint '{0}' violated:\r\n{1}", name, text), innerException) {
			this.constraintName = name;
			this.constraintText = text;
		}
	}
}
