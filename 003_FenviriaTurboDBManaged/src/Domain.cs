/*
 * Defines the type descriptors used by the TurboSQL layer and a shared, lock-guarded registry that
 * hands out one instance per distinct type description. The static DomainList held by Domain is
 * filled on first use with a universal domain plus a non-nullable and a nullable default for each
 * plain column type. The typed getters extend it on demand when a requested precision, length,
 * linked table or enum value set is not yet present. Domain itself answers type questions, derives
 * result domains for arithmetic, renders values as SQL literals, parses strings into typed values
 * and creates the DataValue holder matching its base type. Cast and convert hooks default to
 * errors, so subclasses opt in per source type.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	// A TurboSQL domain describes the type of a database column or 
	// constant expression.
	// At runtime, db column values are stored using DataValue instances.
	// During the parsing, type check and optimization phases, it is sometimes 
	// necessary to create constant TurboSQL expressions that describe a constant
	// value of a given type. This constant value is then represented by a DataValue.

    #region DomainList

    internal class DomainList
    {
        /// <summary>
        /// Registry of every domain created so far. The list is also the lock object, so each
        /// lookup and add runs under the same monitor. Lookups scan linearly and return the first
        /// match, so insertion order decides which instance a partial key yields.
        /// </summary>
        private System.Collections.Generic.List<Domain> domains;

        /// <summary>
        /// Seeds the registry: the universal domain first, then, for each base type in the enum
        /// range, a non-nullable entry followed by a nullable one. Enum and link domains are built
        /// later by their own getters with the values or table name they need, and the unknown type
        /// is covered by the universal domain. The initial capacity of 100 only sizes the list.
        /// </summary>
        internal DomainList()
        {
            this.domains = new System.Collections.Generic.List<Domain>(100);
            var list = this.domains;
            list.Add(new UniversalDomain());
            for (TurboDBType iType = TurboDBType.Unknown; iType <= TurboDBType.WideMemo; iType++)
            {
                switch (iType)
                {
                    case TurboDBType.Unknown:
                    case TurboDBType.Enum:
                    case TurboDBType.Link:
                    case TurboDBType.Relation:
                        break;
                    default:
                        list.Add(Domain.CreateDomainForTurboDBType(iType, false));
                        list.Add(Domain.CreateDomainForTurboDBType(iType, true));
                        break;
                }
            }
        }

        #region Internal Methods

        /// <summary>
        /// Returns the first registered domain with this base type and nullability, or null when
        /// none exists, for example for Enum or Link, which have no default entry. AutoInc is
        /// looked up as Integer. For types with extra parameters this yields the seeded default:
        /// Float gives the precision-2 decimal domain and String the 255-length one.
        /// </summary>
        internal Domain GetDomain(TurboDBType turboDBType, bool isNullable)
        {
            Domain result = null;
            lock (domains)
            {
                if (turboDBType == TurboDBType.AutoInc)
                    turboDBType = TurboDBType.Integer;
                foreach (Domain d in domains)
                {
                    if (d.BaseType == turboDBType && d.Nullable == isNullable)
                    {
                        result = d;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Infers a domain from a runtime value. The lock is taken again inside the nested getters;
        /// .NET monitors are re-entrant for the same thread, so this does not deadlock. Any value
        /// other than a string, DateTime, double, long or bool raises an exception, including null
        /// and a boxed int.
        /// </summary>
        internal Domain GetDomain(object value, bool isNullable)
        {
            Domain result;
            lock (domains)
            {
                // A string gets a WideString domain whose maximum length equals the string's
                // length, so "abc" maps to WideString(3).
                if (value is string)
                    result = GetStringDomain(TurboDBType.WideString, ((string)value).Length, isNullable);
                else if (value is DateTime)
                {
                    // A value at midnight is a Date, a non-midnight value on 0001-01-01 is a Time,
                    // and anything else is a DateTime. Because the midnight test comes first,
                    // 0001-01-01 00:00 counts as a Date.
                    if ((DateTime)value == ((DateTime)value).Date)
                        result = GetDomain(TurboDBType.Date, isNullable);
                    else
                        if (((DateTime)value).Date == new DateTime(1, 1, 1))
                            result = GetDomain(TurboDBType.Time, isNullable);
                        else
                            result = GetDomain(TurboDBType.DateTime, isNullable);
                }
                else if (value is double)
                    result = GetDomain(TurboDBType.Float, isNullable);
                else if (value is long)
                {
                    // Picks the narrowest integer type, testing the widest range first.
                    // 5,000,000,000 gives LargeInt, 70000 gives Integer, and 300 or -5 gives
                    // SmallInt, since byte's range starts at 0. A value such as 200 gives Byte.
                    if (((long)value > int.MaxValue) || ((long)value < int.MinValue))
                        result = GetDomain(TurboDBType.LargeInt, isNullable);
                    else
                        if (((long)value > Int16.MaxValue) || ((long)value < Int16.MinValue))
                            result = GetDomain(TurboDBType.Integer, isNullable);
                        else
                            if (((long)value > byte.MaxValue) || ((long)value < byte.MinValue))
                                result = GetDomain(TurboDBType.SmallInt, isNullable);
                            else
                                result = GetDomain(TurboDBType.Byte, isNullable);
                }
                else if (value is bool)
                    result = GetDomain(TurboDBType.Boolean, isNullable);
                else
                    throw new TurboDBException("Unknown value type");
            }
            return result;
        }

        /// <summary>
        /// Finds or adds the Float domain with this precision and nullability. Each Float entry is
        /// read as a DecimalDomain to compare precision. A new domain is appended, so later calls
        /// with the same arguments return that same instance.
        /// </summary>
        internal DecimalDomain GetDecimalDomain(byte precision, bool nullable)
        {
            DecimalDomain result = null;
            lock (domains)
            {
                foreach (Domain d in domains)
                {
                    if (
                    d.BaseType == TurboDBType.Float && d.Nullable == nullable &&
                    ((DecimalDomain)d).Precision == precision
                    )
                    {
                        result = (DecimalDomain)d;
                        break;
                    }
                }
                if (result == null)
                {
                    result = new DecimalDomain(precision, nullable);
                    // The add happens under the same lock as the search, so two threads asking for
                    // the same new precision end up with one shared entry.
                    domains.Add(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds or adds a link domain for this column type, nullability and linked table. Table
        /// names are compared with IsTdbIdentifierEqual rather than plain string equality, and
        /// entries of the given base type are read as LinkDomain.
        /// </summary>
        internal LinkDomain GetLinkDomain(TurboDBType columnType, string linkedTableName, bool nullable)
        {
            LinkDomain result = null;
            lock (domains)
            {
                foreach (Domain d in domains)
                {
                    if (d.BaseType == columnType && d.Nullable == nullable
                        && ((LinkDomain)d).LinkedTableName.IsTdbIdentifierEqual(linkedTableName))
                    {
                        result = (LinkDomain)d;
                        break;
                    }
                }
                if (result == null)
                {
                    result = new LinkDomain(columnType, linkedTableName, nullable);
                    domains.Add(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds or adds a string domain keyed by base type, nullability and exact maximum length.
        /// Asking twice for WideString of length 10 returns one shared instance, while length 11
        /// creates another.
        /// </summary>
        internal StringDomain GetStringDomain(TurboDBType turboDBType, int maxLength, bool nullable)
        {
            StringDomain result = null;
            lock (domains)
            {
                foreach (Domain d in domains)
                {
                    if (
                    d.BaseType == turboDBType && d.Nullable == nullable &&
                    ((StringDomain)d).MaxLength == maxLength
                    )
                    {
                        result = (StringDomain)d;
                        break;
                    }
                }
                if (result == null)
                {
                    result = new StringDomain(turboDBType, nullable, maxLength);
                    domains.Add(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds or adds the time domain with this base type, fractional precision and nullability.
        /// The seeded Time and DateTime entries use precision 3.
        /// </summary>
        internal TimeDomain GetTimeDomain(TurboDBType baseType, byte precision, bool nullable)
        {
            TimeDomain result = null;
            lock (domains)
            {
                foreach (Domain d in domains)
                {
                    if (
                        d.BaseType == baseType && d.Nullable == nullable &&
                        ((TimeDomain)d).Precision == precision
                        )
                    {
                        result = (TimeDomain)d;
                        break;
                    }
                }
                if (result == null)
                {
                    result = new TimeDomain(baseType, precision, nullable);
                    domains.Add(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds or adds an enum domain whose value list matches element by element, using ordinal
        /// string comparison. Order matters, so {"a","b"} and {"b","a"} give different domains.
        /// Arrays of a different length are rejected before the element loop runs.
        /// </summary>
        internal EnumDomain GetEnumDomain(string[] enumValues, bool nullable)
        {
            EnumDomain result = null;
            lock (domains)
            {
                foreach (Domain d in domains)
                {
                    if (
                    d.BaseType == TurboDBType.Enum && d.Nullable == nullable &&
                    ((EnumDomain)d).EnumValues.Length == enumValues.Length
                    )
                    {
                        bool equalValues = true;
                        for (int i = 0; i < enumValues.Length; i++)
                        {
                            if (enumValues[i] != ((EnumDomain)d).EnumValues[i])
                            {
                                equalValues = false;
                                break;
                            }
                        }
                        if (equalValues)
                        {
                            result = (EnumDomain)d;
                            break;
                        }
                    }
                }
                if (result == null)
                {
                    // Stores a clone of the array, so later changes the caller makes to its own
                    // array do not alter the registered domain.
                    result = new EnumDomain((string[])enumValues.Clone(), nullable);
                    domains.Add(result);
                }
            }
            return result;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the registered counterpart of a domain with the requested nullability. It
        /// dispatches on the concrete subclass so that the distinguishing data (length, precision,
        /// linked table or enum values) is kept. Domains of any other class are matched by base
        /// type only.
        /// </summary>
        public Domain GetNullableDomain(Domain domain, bool nullable)
        {
            Domain result;
            lock (domains)
            {
                if (domain is StringDomain)
                    result = GetStringDomain(domain.BaseType, ((StringDomain)domain).MaxLength, nullable);
                else if (domain is DecimalDomain)
                    result = GetDecimalDomain(((DecimalDomain)domain).Precision, nullable);
                else if (domain is TimeDomain)
                    result = GetTimeDomain(domain.BaseType, ((TimeDomain)domain).Precision, nullable);
                else if (domain is LinkDomain)
                    result = GetLinkDomain(((LinkDomain)domain).BaseType, ((LinkDomain)domain).LinkedTableName, nullable);
                else if (domain is EnumDomain)
                    result = GetEnumDomain(((EnumDomain)domain).EnumValues, nullable);
                else
                    result = GetDomain(domain.BaseType, nullable);
            }
            return result;
        }
        #endregion
    }
    #endregion DomainList

    /// <summary>Represents description of the datatype of column(s) in a table.</summary>
    public abstract class Domain
    {
        #region Protected Methods

        /// <summary>
        /// Returns a copy of this domain; each subclass supplies the concrete type.
        /// </summary>
        internal abstract Domain Clone();

        #endregion

        #region Internal Methods

        /// <summary>
        /// Renders a constant as SQL text. DBNull becomes NULL, strings are quoted with embedded
        /// quotes doubled (it's becomes 'it''s'), and other values use invariant-culture formatting
        /// so the decimal separator stays '.'. A plain null reference is rejected as an internal
        /// error instead.
        /// </summary>
        internal static string ObjectSqlText(object obj)
        {
            if (obj == null)
                throw new TurboDBInternalException("Null is not a valid value.");
            if (Convert.IsDBNull(obj))
                return "NULL";
            if (obj is string)
                return "'" + ((string)obj).Replace("'", "''") + "'";
            return Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds, but does not throw, the exception for a failed implicit conversion; callers
        /// throw the returned object. The value is left out of the message when it is null.
        /// </summary>
        internal static TurboDBException CreateConvertError(object value, Domain fromDomain, Domain toDomain)
        {
            if (value == null)
                return new TurboDBException(
                    string.Format("Cannot convert value from {0} to {1}",
                    fromDomain.SqlText, toDomain.SqlText));
            else
                return new TurboDBException(
                    string.Format("Cannot convert value {0} from {1} to {2}",
                        value.ToString(),
                        fromDomain.SqlText, toDomain.SqlText)
                );
        }

        /// <summary>
        /// Works like CreateConvertError but is worded for an explicit CAST.
        /// </summary>
        internal static TurboDBException CreateCastError(object value, Domain fromDomain, Domain toDomain)
        {
            if (value == null)
                return new TurboDBException(
                    string.Format("Cannot cast value from {0} to {1}",
                    fromDomain.SqlText, toDomain.SqlText));
            else
                return new TurboDBException(
                    string.Format("Cannot cast value {0} from {1} to {2}",
                        value.ToString(),
                        fromDomain.SqlText, toDomain.SqlText)
                );
        }

        /// <summary>
        /// Maps a base type to its SQL type name; DateTime is spelled TIMESTAMP and Blob
        /// LONGVARBINARY. Types without a case, such as Unknown, yield null, and SqlText then
        /// returns null for them as well.
        /// </summary>
        internal static string GetDataTypeName(TurboDBType dataType)
        {
            switch (dataType)
            {
                case TurboDBType.Blob:
                    return "LONGVARBINARY";
                case TurboDBType.Boolean:
                    return "BOOLEAN";
                case TurboDBType.Byte:
                    return "BYTE";
                case TurboDBType.Enum:
                    return "ENUM";
                case TurboDBType.Float:
                    return "FLOAT";
                case TurboDBType.Guid:
                    return "GUID";
                case TurboDBType.Integer:
                    return "INTEGER";
                case TurboDBType.LargeInt:
                    return "BIGINT";
                case TurboDBType.Link:
                    return "LINK";
                case TurboDBType.SmallInt:
                    return "SMALLINT";
                case TurboDBType.Date:
                    return "DATE";
                case TurboDBType.DateTime:
                    return "TIMESTAMP";
                case TurboDBType.Time:
                    return "TIME";
                case TurboDBType.String:
                    return "CHAR";
                case TurboDBType.WideString:
                    return "WCHAR";
                case TurboDBType.Memo:
                    return "LONGVARCHAR";
                case TurboDBType.WideMemo:
                    return "LONGVARWCHAR";
                case TurboDBType.AutoInc:
                    return "AUTOINC";
                case TurboDBType.Relation:
                    return "RELATION";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives access to the shared registry; the domain lookups in this file go through it.
        /// </summary>
        internal static DomainList Domains
        {
            get { return Domain.domains; }
        }

        /// <summary>
        /// Builds the default domain for a base type. Float gets precision 2, Time and DateTime
        /// precision 3, String and WideString length 255, and the memo types length int.MaxValue.
        /// AutoInc is non-nullable whatever the argument says, and types without a case return
        /// null.
        /// </summary>
        internal static Domain CreateDomainForTurboDBType(TurboDBType type, bool nullable)
        {
            switch (type)
            {
                case TurboDBType.Date:
                case TurboDBType.Blob:
                case TurboDBType.Guid:
                    return new SimpleDomain(type, nullable);
                case TurboDBType.SmallInt:
                case TurboDBType.Byte:
                case TurboDBType.Boolean:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                    return new IntegerDomain(type, nullable);
                case TurboDBType.Float:
                    return new DecimalDomain(2, nullable);
                case TurboDBType.Time:
                case TurboDBType.DateTime:
                    return new TimeDomain(type, 3, nullable);
                case TurboDBType.String:
                case TurboDBType.WideString:
                    Domain result = new StringDomain(type, nullable, 255);
                    result = new StringDomain(type, nullable, 255);
                    return result;
                case TurboDBType.Memo:
                case TurboDBType.WideMemo:
                    return new StringDomain(type, nullable, int.MaxValue);
                case TurboDBType.AutoInc:
                    return new IntegerDomain(type, false);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dividing two numeric domains yields Float, so even Integer / Integer produces a float
        /// result. The result is nullable if either operand is, and non-numeric operands give null.
        /// </summary>
        internal static Domain CreateDivDataType(Domain dataType1, Domain dataType2)
        {
            if (dataType1.IsNumericType && dataType2.IsNumericType)
                return Domain.Domains.GetDomain(TurboDBType.Float, dataType1.Nullable || dataType2.Nullable);
            return null;
        }

        /// <summary>
        /// Multiplication widens two integer-like operands, including Boolean and Enum, to
        /// LargeInt, and any other numeric mix to Float. For example, Byte * Integer gives LargeInt
        /// and Byte * Float gives Float. Null means the operands cannot be multiplied.
        /// </summary>
        internal static Domain CreateMulDataType(Domain dataType1, Domain dataType2)
        {
            if (dataType1.IsIntegerType && dataType2.IsIntegerType)
                return Domain.Domains.GetDomain(TurboDBType.LargeInt, dataType1.Nullable || dataType2.Nullable);
            else
                if (dataType1.IsNumericType && dataType2.IsNumericType)
                    return Domain.Domains.GetDomain(TurboDBType.Float, dataType1.Nullable || dataType2.Nullable);
            return null;
        }

        /// <summary>
        /// Finds a common domain for two operands by asking the first operand, then the second if
        /// the first has no answer, so an override on either side can decide. Null means no common
        /// domain was found.
        /// </summary>
        internal static Domain GetSuperDomain(Domain dataType1, Domain dataType2)
        {
            Domain result = dataType1.GetSuperDomain(dataType2);
            if (result == null)
                result = dataType2.GetSuperDomain(dataType1);
            return result;
        }

        internal Domain(TurboDBType baseType, bool nullable)
        {
            this.baseType = baseType;
            this.nullable = nullable;
        }

        /// <summary>
        /// Copies the base type and the nullable flag.
        /// </summary>
        internal Domain(Domain source)
        {
            this.baseType = source.baseType;
            this.nullable = source.nullable;
        }
        #endregion

        #region Internal Properties

        internal TurboDBType BaseType
        {
            get { return this.baseType; }
        }

        internal bool Nullable
        {
            get { return this.nullable; }
        }

        /// <summary>
        /// Virtual so that subclasses can add detail such as a length or precision; the base text
        /// is just the type name.
        /// </summary>
        internal virtual string SqlText
        {
            get { return GetDataTypeName(this.baseType); }
        }

        /// <summary>
        /// Boolean, Enum and AutoInc count as integers here, so they take part in integer
        /// arithmetic and in IsNumericType.
        /// </summary>
        internal bool IsIntegerType
        {
            get
            {
                return
                BaseType == TurboDBType.Byte ||
                BaseType == TurboDBType.SmallInt ||
                BaseType == TurboDBType.Integer ||
                BaseType == TurboDBType.LargeInt ||
                BaseType == TurboDBType.AutoInc ||
                BaseType == TurboDBType.Enum ||
                BaseType == TurboDBType.Boolean
                ;
            }
        }

        /// <summary>
        /// Covers only the fixed-length string types; memo types are text but not strings, see
        /// IsTextDomain.
        /// </summary>
        internal bool IsStringType
        {
            get
            {
                return BaseType == TurboDBType.String || BaseType == TurboDBType.WideString;
            }
        }

        internal bool IsTextDomain
        {
            get
            {
                return
                BaseType == TurboDBType.String ||
                BaseType == TurboDBType.WideString ||
                BaseType == TurboDBType.Memo ||
                BaseType == TurboDBType.WideMemo
                ;
            }
        }

        internal bool IsBitDomain
        {
            get
            {
                return BaseType == TurboDBType.Blob;
            }
        }

        internal bool IsDoubleType
        {
            get
            {
                return BaseType == TurboDBType.Float;
            }
        }

        /// <summary>
        /// Float or any integer-like type. The arithmetic helpers use this to accept mixed
        /// operands.
        /// </summary>
        internal bool IsNumericType
        {
            get
            {
                return IsDoubleType || IsIntegerType;
            }
        }

        internal bool IsDateTimeType
        {
            get
            {
                return
                BaseType == TurboDBType.Date ||
                BaseType == TurboDBType.Time ||
                BaseType == TurboDBType.DateTime;
            }
        }

        internal bool IsGuidType
        {
            get
            {
                return this.baseType == TurboDBType.Guid;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a domain with the requested nullability through the registry. If this domain is
        /// already nullable, it is returned as is, whatever the argument.
        /// </summary>
        internal Domain GetNullableDomain(bool nullable)
        {
            if (Nullable)
                return this;
            return Domain.domains.GetNullableDomain(this, nullable);
        }

        #endregion

        #region Virtual methods

        #region domain & value methods

        internal virtual Domain GetReadOnlyDomain()
        {
            // return this for non-enum domains
            return this;
        }

        /// <summary>
        /// The base accepts only a non-inverted request and then returns itself. Asking for an
        /// inverted domain raises a calculation error that names the type.
        /// </summary>
        internal virtual Domain GetInvertedDomain(bool isInverted)
        {
            if (isInverted)
                throw new TurboDBCalculationException(string.Format("Negative values are not allowed for type '{0}'", this.SqlText), null);
            return this;
        }

        /// <summary>
        /// The base finds a super domain only for the same base type and widens nullability:
        /// Integer and nullable Integer give nullable Integer. Different base types return null, so
        /// the static GetSuperDomain can try the other side.
        /// </summary>
        internal virtual Domain GetSuperDomain(Domain otherDomain)
        {
            if (otherDomain.BaseType == BaseType)
                return GetNullableDomain(Nullable || otherDomain.Nullable);
            else
                return null;
        }

        /// <summary>
        /// No lower bound by default; SetMinimumValue passes this value on to the target field, and
        /// the maximum works the same way.
        /// </summary>
        internal virtual object MinimumValue
        {
            get
            {
                return null;
            }
        }

        internal virtual void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetValue(MinimumValue, false);
        }

        internal virtual object MaximumValue
        {
            get
            {
                return null;
            }
        }

        internal virtual void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetValue(MaximumValue, false);
        }

        /// <summary>
        /// The base allows no implicit conversion; subclasses widen this.
        /// </summary>
        internal virtual bool CanConvertTo(Domain targetDomain)
        {
            return false;
        }

        /// <summary>
        /// A cast is allowed when an implicit conversion exists, when either side is text (memo
        /// types included), or when both sides are numeric. For example, Date to WideString passes
        /// through the text rule even though the base CanConvertTo returns false.
        /// </summary>
        internal virtual bool IsCastableTo(Domain targetDomain)
        {
            bool result = CanConvertTo(targetDomain);
            if (!result)
                result = this.IsTextDomain || targetDomain.IsTextDomain;
            if (!result)
                result = this.IsNumericType && targetDomain.IsNumericType;
            return result;
        }

        // cast conversion methods
        internal virtual void CastFromLong(Int64 value, FieldBase targetValue)
        {
            // Each CastFrom method falls back to its ConvertFrom counterpart, so a subclass that
            // overrides only the conversion gets the same behaviour for casts.
            ConvertFromLong(value, targetValue);
        }

        // normal conversion methods
        internal virtual void ConvertFromLong(Int64 value, FieldBase targetValue)
        {
            // The base rejects the source type with a type mismatch. The long variant names this
            // domain, while the variants below name the target field's domain against a nullable
            // source type.
            throw new TurboDBTypeMismatchException(this, Domain.Domains.GetDomain(TurboDBType.LargeInt, false));
        }

        internal virtual void CastFromString(string value, FieldBase targetValue)
        {
            ConvertFromString(value, targetValue);
        }

        internal virtual void ConvertFromString(string value, FieldBase targetValue)
        {
            throw new TurboDBTypeMismatchException(this, Domain.Domains.GetDomain(TurboDBType.WideString, false));
        }

        internal virtual void CastFromDouble(double value, FieldBase targetValue)
        {
            ConvertFromDouble(value, targetValue);
        }

        internal virtual void ConvertFromDouble(double value, FieldBase targetValue)
        {
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domain.Domains.GetDomain(TurboDBType.Float, true));
        }

        internal virtual void CastFromDateTime(DateTime value, FieldBase targetValue)
        {
            ConvertFromDateTime(value, targetValue);
        }

        internal virtual void ConvertFromDateTime(DateTime value, FieldBase targetValue)
        {
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domain.Domains.GetDomain(TurboDBType.DateTime, true));
        }

        internal virtual void CastFromGuid(Guid value, FieldBase targetValue)
        {
            ConvertFromGuid(value, targetValue);
        }

        internal virtual void ConvertFromGuid(Guid value, FieldBase targetValue)
        {
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domain.Domains.GetDomain(TurboDBType.Guid, true));
        }

        /// <summary>
        /// Rounds a double and checks it against this integer type's range before truncating it to
        /// Int64. Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
        /// For Byte, 255.4 passes as 255, while 255.6 rounds to 256 and fails. Types without a
        /// case, such as Boolean or Enum, always fail, and the errors name a non-nullable Float as
        /// the source.
        /// </summary>
        internal Int64 CastToInteger(double p)
        {
            p = Math.Round(p);
            switch (this.baseType)
            {
                case TurboDBType.Byte:
                    if ((p < 0) || (p > 255))
                        throw Domain.CreateCastError(p, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.SmallInt:
                    if ((p < Int16.MinValue) || (p > Int16.MaxValue))
                        throw Domain.CreateCastError(p, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.Integer:
                    if ((p < Int32.MinValue) || (p > Int32.MaxValue))
                        throw Domain.CreateCastError(p, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.LargeInt:
                    if ((p < Int64.MinValue) || (p > Int64.MaxValue))
                        throw Domain.CreateCastError(p, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                default:
                    throw Domain.CreateCastError(p, Domain.domains.GetDomain(TurboDBType.Float, false), this);
            }
            return (Int64)p;
        }

        /// <summary>
        /// Parses the string with Int64.Parse using the current culture. Any parse failure,
        /// including overflow beyond Int64, becomes a cast error from nullable WideString. The
        /// result is then range-checked like the double overload, so "300" fails for Byte but
        /// passes for SmallInt.
        /// </summary>
        internal virtual Int64 CastToInteger(string value)
        {
            Int64 result;
            try
            {
                result = Int64.Parse(value);
            }
            catch (Exception)
            {
                throw Domain.CreateCastError(value, Domain.domains.GetDomain(TurboDBType.WideString, true), this);
            }
            switch (this.baseType)
            {
                case TurboDBType.Byte:
                    if ((result < 0) || (result > 255))
                        throw Domain.CreateCastError(result, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.SmallInt:
                    if ((result < Int16.MinValue) || (result > Int16.MaxValue))
                        throw Domain.CreateCastError(result, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.Integer:
                    if ((result < Int32.MinValue) || (result > Int32.MaxValue))
                        throw Domain.CreateCastError(result, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.LargeInt:
                    if ((result < Int64.MinValue) || (result > Int64.MaxValue))
                        throw Domain.CreateCastError(result, Domain.domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                default:
                    throw Domain.CreateCastError(result, Domain.domains.GetDomain(TurboDBType.Float, false), this);
            }
            return result;
        }

        /// <summary>
        /// The base cannot render integers and throws a cast or a convert error, depending on the
        /// flag. GetValueSqlText calls this with cast set to true for integer types.
        /// </summary>
        internal virtual string ConvertToString(Int64 value, StringDomain targetDomain, bool cast)
        {
            if (cast)
                throw Domain.CreateCastError(value, this, targetDomain);
            else
                throw Domain.CreateConvertError(value, this, targetDomain);
        }

        /// <summary>
        /// Booleans render as TRUE or FALSE, cut to the target domain's maximum length.
        /// </summary>
        internal string CastToString(bool value, StringDomain targetDomain)
        {
            string result = value ? "TRUE" : "FALSE";
            return result.Cut(targetDomain.MaxLength);
        }

        /// <summary>
        /// Unlike the DateTime and Guid overloads, this one needs a non-null target domain, because
        /// it reads MaxLength directly.
        /// </summary>
        internal virtual string CastToString(string value, StringDomain targetDomain)
        {
            return value.Cut(targetDomain.MaxLength);
        }

        /// <summary>
        /// The base cannot format doubles and reports a cast error.
        /// </summary>
        internal virtual string CastToString(double value, StringDomain targetDomain)
        {
            throw Domain.CreateCastError(value, this, targetDomain);
        }

        /// <summary>
        /// Formats the value with GetDateString; a null target domain skips the length cut.
        /// </summary>
        internal virtual string CastToString(DateTime value, StringDomain targetDomain)
        {
            string result = value.GetDateString();
            if (targetDomain != null)
                result = result.Cut(targetDomain.MaxLength);
            return result;
        }

        internal string CastToString(Guid guid, StringDomain targetDomain)
        {
            string result = guid.ToString();
            if (targetDomain != null)
                result = result.Cut(targetDomain.MaxLength);
            return result;
        }

        /// <summary>
        /// Parses only for Float domains, using the invariant culture with an optional leading
        /// sign, decimal point and exponent, so "-1.5e3" gives -1500. Thousands separators and
        /// surrounding whitespace are not allowed. Errors from double.Parse propagate unchanged,
        /// while other domains get a cast error.
        /// </summary>
        internal double CastToDouble(string value)
        {
            double result;
            switch (this.baseType)
            {
                case TurboDBType.Float:
                    result = double.Parse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    throw Domain.CreateCastError(value, Domain.domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return result;
        }

        /// <summary>
        /// Chooses the string parser by base type: time, date or timestamp. Other domains raise a
        /// cast error from nullable WideString.
        /// </summary>
        internal DateTime CastToDateTime(string value)
        {
            DateTime result;
            switch (this.baseType)
            {
                case TurboDBType.Time:
                    result = value.ParseTime();
                    break;
                case TurboDBType.Date:
                    result = value.ParseDate();
                    break;
                case TurboDBType.DateTime:
                    result = value.ParseTimestamp();
                    break;
                default:
                    throw Domain.CreateCastError(value, Domain.domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return result;
        }

        /// <summary>
        /// Only Guid domains parse; format exceptions from the Guid constructor propagate
        /// unchanged.
        /// </summary>
        internal Guid CastToGuid(string value)
        {
            Guid result;
            switch (this.baseType)
            {
                case TurboDBType.Guid:
                    result = new Guid(value);
                    break;
                default:
                    throw Domain.CreateCastError(value, Domain.domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return result;
        }

        /// <summary>
        /// Renders a stored value as a SQL literal. The unboxing casts require integer and Boolean
        /// values boxed as Int64, floats as double, and date and time values as DateTime. Date and
        /// time literals get a TIME, DATE or TIMESTAMP prefix, and types without a case return
        /// null.
        /// </summary>
        internal virtual string GetValueSqlText(object value)
        {
            if (Convert.IsDBNull(value))
                return "NULL";
            switch (this.baseType)
            {
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    // The target string domain takes the value's own length, and embedded single
                    // quotes are doubled after the cast.
                    return "'" + this.CastToString((string)value,
                        domains.GetStringDomain(TurboDBType.WideString, ((string)value).Length, true)).Replace("'", "''") + "'";
                case TurboDBType.SmallInt:
                case TurboDBType.Byte:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                    return this.ConvertToString((Int64)value,
                        domains.GetStringDomain(TurboDBType.WideString, 20, true), true);
                case TurboDBType.Float:
                    return this.CastToString((double)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true));
                case TurboDBType.Time:
                    return "TIME'" + this.CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + "'";
                case TurboDBType.Date:
                    return "DATE'" + this.CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + "'";
                case TurboDBType.DateTime:
                    return "TIMESTAMP'" + this.CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + "'";
                case TurboDBType.Guid:
                    return this.CastToString((Guid)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true));
                case TurboDBType.Boolean:
                    // A Boolean is stored as an integer. Any nonzero value renders as TRUE, and a
                    // length of 5 fits FALSE.
                    return this.CastToString(((Int64)value) != 0,
                        domains.GetStringDomain(TurboDBType.WideString, 5, true));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Derives the result domain of +. Integer-like pairs give LargeInt and other numeric pairs
        /// Float. Two String operands give the registry's default String domain, while a
        /// String/WideString mix gives a domain whose length is the sum, so String(20) +
        /// WideString(30) gives WideString(50). A date or time plus a number keeps the left domain
        /// unchanged. Nullability is the OR of both sides, and null means the operands cannot be
        /// added.
        /// </summary>
        internal virtual Domain GetSumDataType(Domain otherDataType)
        {
            if (this.IsIntegerType && otherDataType.IsIntegerType)
                return Domain.domains.GetDomain(TurboDBType.LargeInt, Nullable || otherDataType.Nullable);
            else
                if (this.IsNumericType && otherDataType.IsNumericType)
                    return Domain.domains.GetDomain(TurboDBType.Float, Nullable || otherDataType.Nullable);
                else
                    if (this.BaseType == TurboDBType.String && otherDataType.BaseType == TurboDBType.String)
                        return Domain.domains.GetDomain(TurboDBType.String, Nullable || otherDataType.Nullable);
                    else
                        if (this.IsStringType && otherDataType.IsStringType)
                        {
                            // The casts require both operands to be StringDomain instances.
                            int maxLength = ((StringDomain)this).MaxLength + ((StringDomain)otherDataType).MaxLength;
                            TurboDBType type = this.baseType == TurboDBType.WideString || otherDataType.baseType == TurboDBType.WideString ?
                                TurboDBType.WideString : TurboDBType.String;
                            return Domain.domains.GetStringDomain(type, maxLength, Nullable || otherDataType.Nullable);
                        }
                        else
                            if (this.IsDateTimeType && otherDataType.IsNumericType)
                                return this;
            return null;
        }

        /// <summary>
        /// Derives the result domain of -, checked in this order: integer-like pairs give LargeInt,
        /// other numeric pairs Float, String pairs String and mixed strings WideString. A date or
        /// time minus a number keeps the left domain. Date minus Date gives Integer, any other
        /// Date/DateTime pair gives Float, and Time minus Time gives Float. Because the
        /// numeric-offset test comes first, DateTime minus Integer returns the DateTime domain.
        /// </summary>
        internal virtual Domain GetDiffDataType(Domain otherDomain)
        {
            if (this.IsIntegerType && otherDomain.IsIntegerType)
                return Domain.domains.GetDomain(TurboDBType.LargeInt, this.Nullable || otherDomain.Nullable);
            else
                if (this.IsNumericType && otherDomain.IsNumericType)
                    return Domain.domains.GetDomain(TurboDBType.Float, this.Nullable || otherDomain.Nullable);
                else
                    if (this.BaseType == TurboDBType.String && otherDomain.BaseType == TurboDBType.String)
                        return Domain.domains.GetDomain(TurboDBType.String, this.Nullable || otherDomain.Nullable);
                    else
                        if (this.IsStringType && otherDomain.IsStringType)
                            return Domain.domains.GetDomain(TurboDBType.WideString, this.Nullable || otherDomain.Nullable);
                        else
                            if (this.IsDateTimeType && otherDomain.IsNumericType)
                                return this;
                            else
                                if (this.baseType == TurboDBType.Date && otherDomain.BaseType == TurboDBType.Date)
                                    return Domain.domains.GetDomain(TurboDBType.Integer, this.Nullable || otherDomain.Nullable);
                                else
                                    if ((this.baseType == TurboDBType.Date || this.baseType == TurboDBType.DateTime) &&
                                    (otherDomain.BaseType == TurboDBType.Date || otherDomain.BaseType == TurboDBType.DateTime))
                                        return Domain.domains.GetDomain(TurboDBType.Float, this.Nullable || otherDomain.Nullable);
                                    else
                                        if (this.baseType == TurboDBType.Time && otherDomain.BaseType == TurboDBType.Time)
                                            return Domain.domains.GetDomain(TurboDBType.Float, this.Nullable || otherDomain.Nullable);
            return null;
        }
        #endregion

        #region Data Value Creation

        /// <summary>
        /// Creates the runtime value holder for this domain. Integer-like, link and AutoInc types
        /// share IntegerValue, text and memo types share StringValue, and date and time types share
        /// TimeStampValue. Any base type without a case, such as Unknown or Relation, throws.
        /// </summary>
        internal DataValue CreateDataValue()
        {
            switch (this.baseType)
            {
                case TurboDBType.SmallInt:
                case TurboDBType.Byte:
                case TurboDBType.Boolean:
                case TurboDBType.Enum:
                case TurboDBType.AutoInc:
                case TurboDBType.Link:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                    return new IntegerValue(this);
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    return new StringValue(this);
                case TurboDBType.Float:
                    return new DoubleValue(this);
                case TurboDBType.Date:
                case TurboDBType.Time:
                case TurboDBType.DateTime:
                    return new TimeStampValue(this);
                case TurboDBType.Guid:
                    return new GuidValue(this);
                case TurboDBType.Blob:
                    return new BitValue(this);
            }
            throw new InvalidOperationException(string.Format("Values of type {0} are not supported", this.SqlText));
        }
        #endregion

        #endregion

        #region Protected Members

        /// <summary>
        /// Set by the constructors; subclasses can read them directly.
        /// </summary>
        protected TurboDBType baseType;
        protected bool nullable;

        #endregion

        #region Private Fields

        /// <summary>
        /// Single process-wide registry, built when the Domain type is initialized. Its constructor
        /// in turn calls CreateDomainForTurboDBType to seed the defaults.
        /// </summary>
        private static DomainList domains = new DomainList();
        #endregion
    }

    // represents the 'universal domain' that does not impose any limitations to the 
    // data type and content.
    internal class UniversalDomain : Domain
    {
        #region Construction

        /// <summary>
        /// Unknown base type, always nullable. It is the first registry entry, so
        /// GetDomain(Unknown, true) returns it.
        /// </summary>
        internal UniversalDomain()
            : base(TurboDBType.Unknown, true)
        {
        }

        internal UniversalDomain(UniversalDomain source)
            : base(source)
        {

        }
        #endregion

        #region Internal Methods

        #region Protected Methods

        /// <summary>
        /// Copies through the copy constructor, which keeps the base type and nullability.
        /// </summary>
        internal override Domain Clone()
        {
            return new UniversalDomain(this);
        }

        #endregion

        #endregion
    }
}
