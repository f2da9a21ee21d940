/*
 * Presents another field unchanged, or as null on demand. While ImposeNull is set, IsDBNull
 * reports true and every getter throws instead of reading the source. When ImposeNull is clear,
 * each getter passes straight to the source field. Name and table name come from the source field,
 * and the domain is always reported as nullable. TableJoin uses this wrapper to blank the
 * right-side columns of outer-join rows.
 */
#region Using Directives

using System;

using Fenviria.Utilities;

#endregion

namespace Fenviria.TurboDBManaged
{
	internal class SwitchField : Field
	{
		public SwitchField(Field sourceField)
		{
			this.sourceField = sourceField;
		}

		public bool ImposeNull
		{
			get { return imposeNull; }
			set { imposeNull = value; }
		}

		/// <summary>
		/// The clone wraps the same source field, but its imposeNull flag starts as false whatever
		/// the flag on this instance is.
		/// </summary>
		internal override Field Clone()
		{
			return new SwitchField(sourceField);
		}

		internal override string TableName
		{
			get	{ return sourceField.TableName; }
		}

		internal override string Name
		{
			get	{ return sourceField.Name; }
		}

		public override Domain Domain
		{
			// The domain is always reported as nullable, because ImposeNull can make any value
			// null.
			get	{ return sourceField.Domain.GetNullableDomain(true); }
		}

		public override bool IsDBNull
		{
			get
			{
				return imposeNull || sourceField.IsDBNull;
			}
		}

		public override long GetLong(bool cast)
		{
			if (imposeNull)
				throw new TurboDBException("Value is null.");
			return sourceField.GetLong(cast);
		}

		public override double GetDouble(bool cast)
		{
			if (imposeNull)
				throw new TurboDBException("Value is null.");
			return sourceField.GetDouble(cast);
		}

		public override string GetString(bool cast)
		{
			if (imposeNull)
				throw new TurboDBException("Value is null.");
			return sourceField.GetString(cast);
		}

		public override DateTime GetDateTime(bool cast)
		{
			if (imposeNull)
				throw new TurboDBException("Value is null.");
			return sourceField.GetDateTime(cast);
		}

		public override Guid GetGuid(bool cast)
		{
            if (imposeNull)
                throw new TurboDBException("Value is null.");
            return sourceField.GetGuid(cast);
        }

		public override Blob GetBits(bool cast)
		{
			if (imposeNull)
				throw new TurboDBException("Value is null.");
			return sourceField.GetBits(cast);
		}

		/// <summary>
		/// Nulling is switched only through ImposeNull, and this method always throws
		/// NotSupportedException.
		/// </summary>
		public override void SetToDBNull()
		{
			throw new NotSupportedException();
		}

		private readonly Field		sourceField;
		private bool				imposeNull;
	}
}
