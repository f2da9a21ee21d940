/*
 * Serves as the base for table fields: a field exposes its content through typed getters that
 * subclasses override for the storage they hold, and through a boxed Value chosen by the domain's
 * base type. The getters defined here are fallbacks that allow a few conversions when cast is
 * requested and otherwise raise a type mismatch. Fields are matched by name case-insensitively,
 * with an optional table scope.
 */
using System;
using System.Text;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal abstract class Field : FieldBase {

		#region Constants

		internal const string ParameterRangeName = "_Param";

		#endregion

		/// <summary>
		/// Boxes by base type: integer-like types as long, Float as double, string and memo types
		/// as string, date and time types as DateTime, then Guid and Blob. A Relation is always
		/// DBNull, and an unlisted base type gives null unless the field is null.
		/// </summary>
		public override object Value {
			get {
				switch (Domain.BaseType) {
					case TurboDBType.SmallInt: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Byte: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Boolean: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Enum: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.AutoInc: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Link: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Integer: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.LargeInt: return IsDBNull ? (object)System.DBNull.Value : this.GetLong(false);
					case TurboDBType.Float: return IsDBNull ? (object)System.DBNull.Value : this.GetDouble(false);
					case TurboDBType.String: return IsDBNull ? (object)System.DBNull.Value : this.GetString(false);
					case TurboDBType.Memo: return IsDBNull ? (object)System.DBNull.Value : this.GetString(false);
					case TurboDBType.WideString: return IsDBNull ? (object)System.DBNull.Value : this.GetString(false);
					case TurboDBType.WideMemo: return IsDBNull ? (object)System.DBNull.Value : this.GetString(false);
					case TurboDBType.Date: return IsDBNull ? (object)System.DBNull.Value : this.GetDateTime(false);
					case TurboDBType.Time: return IsDBNull ? (object)System.DBNull.Value : this.GetDateTime(false);
					case TurboDBType.DateTime: return IsDBNull ? (object)System.DBNull.Value : this.GetDateTime(false);
					case TurboDBType.Guid: return IsDBNull ? (object)System.DBNull.Value : this.GetGuid(false);
					case TurboDBType.Blob: return IsDBNull ? (object)System.DBNull.Value : this.GetBits(false);
					case TurboDBType.Relation: return System.DBNull.Value;
				}
				return IsDBNull ? (object)System.DBNull.Value : null;
			}
			set { this.SetValue(value, false); }
		}


		/// <summary>
		/// With cast, integer, double, date-time and GUID domains are formatted by the domain from
		/// the typed getter; without cast, or for any other domain, a type mismatch is thrown.
		/// </summary>
		public override string GetString(bool cast) {
			if (cast) {
				if (Domain.IsIntegerType)
					return Domain.ConvertToString(GetLong(false), null, true);
				else if (Domain.IsDoubleType)
					return Domain.CastToString(GetDouble(false), null);
				else if (Domain.IsDateTimeType)
					return Domain.CastToString(GetDateTime(false), null);
				else if (Domain.IsGuidType)
					return Domain.CastToString(GetGuid(false), null);
			}
			throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.WideString, false), Domain);
		}
		public override long GetLong(bool cast) {
			// Only a string domain with cast is accepted, parsed with long.Parse, which throws on
			// non-numeric text.
			if (cast && Domain.IsStringType) return long.Parse(GetString(false));
			throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.LargeInt, false), Domain);
		}
		public override double GetDouble(bool cast) {
			if (cast) {
				// An integer domain goes through GetLong(true), so it succeeds only where a
				// subclass overrides GetLong; a string domain is parsed with double.Parse under
				// the current culture.
				if (Domain.IsIntegerType) return GetLong(true);
				else if (Domain.IsStringType) return double.Parse(GetString(true));
			}
			throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.Float, false), Domain);
		}
		public override Blob GetBits(bool cast) {
			throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.Blob, false), Domain);
		}

		/// <summary>
		/// The target's domain picks the getter, this field's getter applies the caller's cast, and
		/// the target setter runs without cast. A target of any other domain, such as a blob, is
		/// left as it was.
		/// </summary>
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (targetValue.Domain.IsIntegerType) {
				targetValue.SetLong(GetLong(cast), false);
			} else if (targetValue.Domain.IsStringType) {
				targetValue.SetString(GetString(cast), false);
			} else if (targetValue.Domain.IsDoubleType) {
				targetValue.SetDouble(GetDouble(cast), false);
			} else if (targetValue.Domain.IsDateTimeType) {
				targetValue.SetDateTime(GetDateTime(cast), false);
			} else if (targetValue.Domain.IsGuidType) {
				targetValue.SetGuid(GetGuid(cast), false);
			}
		}
		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			return CompareResult.Equal;
		}



		/// <summary>
		/// A null test scope matches any table; otherwise the scope and the name must both match,
		/// ignoring case under the invariant culture. Example: (null, "ID", "Orders", "id") gives
		/// true.
		/// </summary>
		internal static bool FitsFieldName(string testScopeName, string testName, string scopeName, string name) {
			bool result;
			if (testScopeName == null) result = true;
			else result = testScopeName.Equals(scopeName, StringComparison.InvariantCultureIgnoreCase);
			result &= testName.Equals(name, StringComparison.InvariantCultureIgnoreCase);
			return result;
		}

		internal bool HasName(string scopeName, string name) {
			return FitsFieldName(scopeName, name, TableName, Name);
		}

		/// <summary>
		/// Default to the field's own table and name; subclasses may override them.
		/// </summary>
		internal virtual string BaseTableName { get { return TableName; } }
		internal virtual string BaseName { get { return Name; } }

		internal abstract Field Clone();

		internal abstract string TableName { get; }
		internal abstract string Name { get; }
	}
}
