using System;
using System.Globalization;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    
    /// <summary>
    /// Abstract class representing all supported data types.
    /// </summary>
    public abstract class Domain
    {

        /// <summary>
        /// Generates a new object representing a TurboDB data type.
        /// </summary>
        /// <param name="type">The TurboDB type to get.</param>
        /// <param name="nullable">Indicates whether the type should be nullable.</param>
        /// <returns>Returns a new object.</returns>
        internal static Domain CreateDomainForTurboDBType(TurboDBType type, bool nullable)
        {
            // Short String and WideString columns default to a maximum length of 255, while memo
            // types are limited only by int.MaxValue.
            switch (type)
            {
                case TurboDBType.String:
                    return new StringDomain(type, nullable, 255);
                case TurboDBType.WideString:
                    return new StringDomain(type, nullable, 255);
                case TurboDBType.Memo:
                    return new StringDomain(type, nullable, int.MaxValue);
                case TurboDBType.WideMemo:
                    return new StringDomain(type, nullable, int.MaxValue);
                case TurboDBType.SmallInt:
                case TurboDBType.Byte:
                case TurboDBType.Boolean:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                    return new IntegerDomain(type, nullable);
                // Float columns map to a DecimalDomain created with 2 as its first argument.
                case TurboDBType.Float:
                    return new DecimalDomain(2, nullable);
                case TurboDBType.Guid:
                case TurboDBType.Date:
                    return new SimpleDomain(type, nullable);
                case TurboDBType.Time:
                case TurboDBType.DateTime:
                    return new TimeDomain(type, 3, nullable);
                // Guid, Date and Blob have a fixed representation and no extra settings, so they
                // share SimpleDomain.
                case TurboDBType.Blob: 
                    return new SimpleDomain(type, nullable);
                // AutoInc values are always produced by the engine, so the domain is never
                // nullable whatever the caller asks for.
                case TurboDBType.AutoInc:
                    return new IntegerDomain(type, false);
                // Types not listed, such as Enum, Link and Relation, yield null, so callers must
                // handle a missing domain.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns a string defining a TurboDB type name.
        /// </summary>
        /// <param name="dataType">The TurboDB type to get the name for.</param>
        /// <returns>Returns a string defining a TurboDB type name.</returns>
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
        /// Gets a descriptive string of this domain.
        /// </summary>
        /// <value>A string descriptive string of this domain.</value>
        internal virtual string SqlText
        {
            get { return Domain.GetDataTypeName(baseType); }
        }
        
        /// <summary>
        /// Returns a SQL string naming this type.
        /// </summary>
        /// <returns>A SQL string naming this type.</returns>
        public override string ToString()
        {
            return SqlText;
        }

        /// <summary>
        /// Returns true if this domain contains integer values.
        /// </summary>
        /// <value>True if this domain contains integer values.</value>
        internal bool IsIntegerType
        {
            get
            {
                return this.BaseType == TurboDBType.Byte
                    || this.BaseType == TurboDBType.SmallInt
                    || this.BaseType == TurboDBType.Integer
                    || this.BaseType == TurboDBType.LargeInt
                    || this.BaseType == TurboDBType.AutoInc
                    || this.BaseType == TurboDBType.Enum
                    || this.BaseType == TurboDBType.Boolean;
            }
        }

        /// <summary>
        /// Returns true if the BaseType of this domain is String or WideString.
        /// </summary>
        /// <value>True if the BaseType of this field is String or WideString.</value>
        internal bool IsStringType
        {
            get { return this.BaseType == TurboDBType.String || this.BaseType == TurboDBType.WideString; }
        }

        /// <summary>
        /// Returns true if this domain contains values represented by Double.
        /// </summary>
        /// <value>True if this domain contains values represented by Double.</value>
        internal bool IsDoubleType
        {
            get { return this.BaseType == TurboDBType.Float; }
        }

        /// <summary>
        /// Returns true if this domain contains numeric values.
        /// </summary>
        /// <value>True if this domain contains numeric values.</value>
        internal bool IsNumericType
        {
            get { return IsDoubleType || IsIntegerType; }
        }

        /// <summary>
        /// Returns true if this domain represents a TimeStamp, a Date or a Time value.
        /// </summary>
        /// <value>True if this domain represents a Date, a Time or a TimeStamp value.</value>
        internal bool IsDateTimeType
        {
            get { return this.BaseType == TurboDBType.Date || 
                         this.BaseType == TurboDBType.Time || 
                         this.BaseType == TurboDBType.DateTime; }
        }

        /// <summary>
        /// Returns true if this domain contains values represented by System.Guid.
        /// </summary>
        internal bool IsGuidType
        {
            get { return baseType == TurboDBType.Guid; }
        }

        /// <summary>
        /// Returns true if this domain is a text domain (String, WideString or Memo).
        /// </summary>
        /// <value>True if this domain is a text domain (String, WideString or Memo).</value>
        internal bool IsTextDomain
        {
            get { return this.BaseType == TurboDBType.String ||
                         this.BaseType == TurboDBType.WideString ||
                         this.BaseType == TurboDBType.Memo ||
                         this.BaseType == TurboDBType.WideMemo; }
        }

        /// <summary>
        /// Returns true if this domain is a bit domain (Blob).
        /// </summary>
        /// <value>True if this domain is a bit domain (Blob).</value>
        internal bool IsBitDomain
        {
            get { return this.BaseType == TurboDBType.Blob; }
        }

        #region Data Element Conversion

        /// <summary>
        /// Returns the domain of the result of a division.
        /// </summary>
        /// <param name="dataType1">The left hand domain.</param>
        /// <param name="dataType2">The right hand domain.</param>
        /// <returns>A float domain if both domains are numeric, otherwise null.</returns>
        internal static Domain CreateDivDataType(Domain dataType1, Domain dataType2)
        {
            // Division always yields Float, even for two integers, and is nullable if either
            // operand is.
            if (dataType1.IsNumericType && dataType2.IsNumericType)
                return Domains.GetDomain(
                    TurboDBType.Float, dataType1.Nullable || dataType2.Nullable);
            return null;
        }

        /// <summary>
        /// Returns the domain of the result of a multiplication.
        /// </summary>
        /// <param name="dataType1">The left hand domain.</param>
        /// <param name="dataType2">The right hand domain.</param>
        /// <returns>The resulting domain or null if the domains cannot be multiplied.</returns>
        internal static Domain CreateMulDataType(Domain dataType1, Domain dataType2)
        {
            // Integer products widen to LargeInt to reduce overflow; mixing in a Float gives
            // Float.
            if (dataType1.IsIntegerType && dataType2.IsIntegerType)
                return Domains.GetDomain(
                    TurboDBType.LargeInt, dataType1.Nullable || dataType2.Nullable);
            if (dataType1.IsNumericType && dataType2.IsNumericType)
                return Domains.GetDomain(
                    TurboDBType.Float, dataType1.Nullable || dataType2.Nullable);
            return null;
        }

        /// <summary>
        /// Returns the less restricted of two domains.
        /// </summary>
        /// <param name="dataType1"></param>
        /// <param name="dataType2"></param>
        /// <returns>Returns a domain which is the less restricted of the two domains.</returns>
        internal static Domain GetSuperDomain(Domain dataType1, Domain dataType2)
        {
            // Each side decides only the supertypes it knows about, so the reverse call catches
            // pairs handled only by the other domain, e.g. String with Memo.
            Domain res = dataType1.GetSuperDomain(dataType2);
            if (res == null)
                res = dataType2.GetSuperDomain(dataType1);
            return res;
        }

        #endregion

        #region Internal Operations

        /// <summary>
        /// Initializes a new instance of the Domain class from a specific domain.
        /// </summary>
        /// <param name="source">The Domain to create a new instance of the class from.</param>
        internal Domain(Domain source)
        {
            baseType = source.baseType;
            nullable = source.nullable;
        }

        /// <summary>
        /// Creates a copy of this Domain object.
        /// </summary>
        /// <returns>A new Domain class with identical settings as this Domain class.</returns>
        internal abstract Domain Clone();
        
        /// <summary>
        /// Gets the turbo DB type of this domain.
        /// </summary>
        /// <value>The turbo DB type of this domain.</value>
        internal TurboDBType BaseType
        {
            get { return baseType; }
        }

        /// <summary>
        /// Gets wheter this domain allows for null values.
        /// </summary>
        /// <value>Wheter this domain allows for null values.</value>
        internal bool Nullable
        {
            get { return nullable; }
        }

        /// <summary>
        /// Returns a nullable domain object matching this domain.
        /// </summary>
        /// <param name="nullable">Indicates whether this domain should be nullable.</param>
        /// <returns>A nullable domain object matching this domain.</returns>
        internal Domain GetNullableDomain(bool nullable)
        {
            // A domain that already allows null is returned as is, whatever the argument says.
            if (this.Nullable)
                return this;

            return Domains.GetNullableDomain(this, nullable);
        }

        /// <summary>
        /// Returns a read only version of this domain. 
        /// If this domain is already a read only domain, this domain is returned.
        /// </summary>
        /// <returns>Returns a read only version of this domain.</returns>
        internal virtual Domain GetReadOnlyDomain()
        {
            return this;
        }

        /// <summary>
        /// Only domains that can hold negative values override this; by default inverting throws,
        /// and a false argument returns the same domain.
        /// </summary>
        internal virtual Domain GetInvertedDomain(bool isInverted)
        {
            if (isInverted)
                throw new TurboDBCalculationException(string.Format("Negative values are not allowed for type '{0}'", this.SqlText), null);
            return this;
        }
      
        /// <summary>
        /// Two domains of the same base type merge into one that allows null if either does;
        /// different base types have no common supertype here.
        /// </summary>
        internal virtual Domain GetSuperDomain(Domain otherDomain)
        {
            if (otherDomain.BaseType == this.BaseType)
                return GetNullableDomain(this.Nullable || otherDomain.Nullable);
            return null;
        }

        /// <summary>
        /// Returns the minimum value of the domain.
        /// </summary>
        /// <returns>The minimum value of the domain.</returns>
        internal virtual object MinimumValue
        {
            get { return null; }
        }
        
        /// <summary>
        /// Sets the minimum value for the passed data value.
        /// </summary>
        internal virtual void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetValue(MinimumValue, false);
        }
        
        /// <summary>
        /// Returns the maximum value of the domain.
        /// </summary>
        /// <returns>The maximum value of the domain.</returns>
        internal virtual object MaximumValue
        {
            get { return null; }
        }
        
        /// <summary>
        /// Sets the maximum value for the passed data value.
        /// </summary>
        internal virtual void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetValue(MaximumValue, false);
        }
        
        /// <summary>
        /// Indicates whether a value of this domain can be converted to the specified target domain.
        /// </summary>
        /// <param name="targetDomain"></param>
        /// <returns>Returns true if the value can be converted to the target domain, otherwise the method returns false.</returns>
        internal virtual bool CanConvertTo(Domain targetDomain)
        {
            return false;
        }
        
        /// <summary>
        /// Indicates whether a value of this domain can be cast to the specified target domain.
        /// </summary>
        /// <param name="targetDomain"></param>
        /// <returns>Returns true if the value can be cast to the target domain, otherwise the method returns false.</returns>
        internal virtual bool IsCastableTo(Domain targetDomain)
        {
            // Casting is broader than converting: anything to or from text, or between any two
            // numeric types, is allowed even when a plain conversion is not.
            bool isCastable = CanConvertTo(targetDomain);
            // If convertable, there is no need to more checks
            // Otherwise ...
            if (!isCastable)
                // ... check if one of the domains is a String or WideString.
                isCastable = (this.IsTextDomain || targetDomain.IsTextDomain);
           if (!isCastable)
                // ... check if both domains deal with numbers.
               isCastable = (this.IsNumericType && targetDomain.IsNumericType);
            return isCastable;
        }
        
        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is SmallInt, LargeInt or AutoInc.
        /// </summary>
        /// <param name="value">A value of one of the following data types: 
        /// SmallInt, LargeInt or AutoInc.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void CastFromLong(long value, FieldBase targetValue)
        {
            // By default, cast acts like convert in TurboDB
            ConvertFromLong(value, targetValue);
        }
        
        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is SmallInt, LargeInt or AutoInc.
        /// </summary>
        /// <param name="value">A value of one of the following data types: 
        /// SmallInt, LargeInt or AutoInc.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void ConvertFromLong(long value, FieldBase targetValue)
        {
            // Default domains refuse to convert to this data type!
            throw new TurboDBTypeMismatchException(this, Domains.GetDomain(TurboDBType.LargeInt, false));
        }

        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is String or WideString.
        /// </summary>
        /// <param name="value">A value of one of the following data types: 
        /// String or WideString.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void CastFromString(string value, FieldBase targetValue)
        {
            // By default, cast acts like convert in TurboDB
            ConvertFromString(value, targetValue);
        }
        
        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is String or WideString.
        /// </summary>
        /// <param name="value">A value of one of the following data types: 
        /// String or WideString.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void ConvertFromString(string value, FieldBase targetValue)
        {
            // Default domains refuse to convert to this data type!
            throw new TurboDBTypeMismatchException(this, Domains.GetDomain(TurboDBType.WideString, false));
        }

        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is Double.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// Double.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void CastFromDouble(double value, FieldBase targetValue)
        {
            // By default, cast acts like convert in TurboDB
            ConvertFromDouble(value, targetValue);
        }
        
        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is Double.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// Double.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void ConvertFromDouble(double value, FieldBase targetValue)
        {
            // Default domains refuse to convert to this data type!
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domains.GetDomain(TurboDBType.Float, true));
        }

        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is  System.DateTime.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// System.DateTime.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void CastFromDateTime(DateTime value, FieldBase targetValue)
        {
            // By default, cast acts like convert in TurboDB
            ConvertFromDateTime(value, targetValue);
        }
        
        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is  System.DateTime.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// System.DateTime.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void ConvertFromDateTime(DateTime value, FieldBase targetValue)
        {
            // Default domains refuse to convert to this data type!
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domains.GetDomain(TurboDBType.DateTime, true));
        }

        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is System.Guid.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// System.Guid.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void CastFromGuid(System.Guid value, FieldBase targetValue)
        {
            // By default, cast acts like convert in TurboDB
            ConvertFromGuid(value, targetValue);
        }

        /// <summary>
        /// Sets the target data value to the passed value. This method should be called
        /// if the data type of value is System.Guid.
        /// </summary>
        /// <param name="value">A value of the following data type: 
        /// System.Guid.</param>
        /// <param name="targetValue">The data value to set.</param>
        internal virtual void ConvertFromGuid(System.Guid value, FieldBase targetValue)
        {
            // Default domains refuse to convert to this data type!
            throw new TurboDBTypeMismatchException(targetValue.Domain, Domains.GetDomain(TurboDBType.Guid, true));
        }

        /// <summary>
        /// The cast checks the range of the target integer type and reports failures as a cast from
        /// Float.
        /// </summary>
        internal long CastToInteger(double p)
        {
            // Rounding happens before the range checks, so 255.4 is accepted for Byte as 255 while
            // 255.6 rounds to 256 and is rejected.
            p = Math.Round(p);
            switch (baseType)
            {
                case TurboDBType.Byte:
                    if (p < 0 || p > Byte.MaxValue)
                        throw CreateCastError(p, domains.GetDomain(TurboDBType.Float, false), this);
                    return (long)p;
                case TurboDBType.SmallInt:
                    if (p < Int16.MinValue || p > Int16.MaxValue)
                        throw CreateCastError(p, domains.GetDomain(TurboDBType.Float, false), this);
                    return (long)p;
                case TurboDBType.Integer:
                    if (p < Int32.MinValue || p > Int32.MaxValue)
                        throw CreateCastError(p, domains.GetDomain(TurboDBType.Float, false), this);
                    return (long)p;
                case TurboDBType.LargeInt:
                    // A double can exceed the long range, so this check matters for LargeInt
                    // before the cast to long.
                    if (p < Int64.MinValue || p > Int64.MaxValue)
                        throw CreateCastError(p, domains.GetDomain(TurboDBType.Float, false), this);
                    return (long)p;
                default:
                    throw CreateCastError(p, domains.GetDomain(TurboDBType.Float, false), this);
            }
        }

        /// <summary>
        /// Parsing into long comes first, so any text that is not a valid 64-bit integer fails with
        /// a cast error from WideString; range checks for the narrower types follow.
        /// </summary>
        internal virtual long CastToInteger(string value)
        {
            long tmpValue = 0;
            try
            {
                tmpValue = long.Parse(value);
            }
            catch (Exception)
            {
                throw CreateCastError(value, domains.GetDomain(TurboDBType.WideString, true), this);
            }
            switch (baseType)
            {
                case TurboDBType.Byte:
                    if (tmpValue < Byte.MinValue || tmpValue > Byte.MaxValue)
                        throw CreateCastError(tmpValue, domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.SmallInt:
                    if (tmpValue < Int16.MinValue || tmpValue > Int16.MaxValue)
                        throw CreateCastError(tmpValue, domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                case TurboDBType.Integer:
                    if (tmpValue < Int32.MinValue || tmpValue > Int32.MaxValue)
                        throw CreateCastError(tmpValue, domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                // Any successfully parsed long is already within the LargeInt range, so this check
                // never throws.
                case TurboDBType.LargeInt:
                    if (tmpValue < Int64.MinValue || tmpValue > Int64.MaxValue)
                        throw CreateCastError(tmpValue, domains.GetDomain(TurboDBType.Float, false), this);
                    break;
                // Types with no integer range here, such as Boolean, AutoInc and Enum, are
                // rejected even though IsIntegerType counts them as integers.
                default:
                    throw CreateCastError(tmpValue, domains.GetDomain(TurboDBType.Float, false), this);
            }
            return tmpValue;
        }

        internal virtual string ConvertToString(long value, StringDomain targetDomain, bool cast)
        {
            if (cast)
                throw CreateCastError(value, this, targetDomain);
            else
                throw CreateConvertError(value, this, targetDomain);
        }

        internal string CastToString(bool value, StringDomain targetDomain)
        {
            // The literal is cut to the target's maximum length, so a target shorter than 5
            // truncates FALSE.
            return (value ? "TRUE" : "FALSE").Cut(targetDomain.MaxLength);
        }

        internal virtual string CastToString(string value, StringDomain targetDomain)
        {
            return value.Cut(targetDomain.MaxLength);
        }

        internal virtual string CastToString(double value, StringDomain targetDomain)
        {
            throw CreateCastError(value, this, targetDomain);
        }

        /// <summary>
        /// A null target domain skips truncation, giving the full date text.
        /// </summary>
        internal virtual string CastToString(DateTime value, StringDomain targetDomain)
        {
            string result;
            result = value.GetDateString();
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

        internal double CastToDouble(string value)
        {
            double dblValue;
            switch (baseType)
            {
                case TurboDBType.Float:
                    // The invariant culture with a fixed set of number styles makes "1.5e3" parse
                    // the same on every device locale; thousands separators and surrounding
                    // whitespace are not allowed.
                    dblValue = Double.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw CreateCastError(value, domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return dblValue;
        }

        internal DateTime CastToDateTime(string value)
        {
            DateTime dtValue;
            switch (baseType)
            {
                case TurboDBType.Time:
                    dtValue = value.ParseTime();
                    break;
                case TurboDBType.Date:
                    dtValue = value.ParseDate();
                    break;
                case TurboDBType.DateTime:
                    dtValue = value.ParseTimestamp();
                    break;
                default:
                    throw CreateCastError(value, domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return dtValue;
        }

        internal Guid CastToGuid(string value)
        {
            Guid result;
            switch (baseType)
            {
                case TurboDBType.Guid:
                    // A malformed GUID string throws from the Guid constructor rather than
                    // producing a TurboDB cast error.
                    result = new Guid(value);
                    break;
                default:
                    throw CreateCastError(value, domains.GetDomain(TurboDBType.WideString, true), this);
            }
            return result;
        }

        internal virtual string GetValueSqlText(object value)
        {
            // A DBNull value renders as the SQL keyword NULL whatever the domain's type; other
            // types not listed below return null.
            if (Convert.IsDBNull(value))
                return "NULL";
            switch (baseType)
            {
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    // Text literals are cut to the value's own length, so nothing is lost; single
                    // quotes are doubled so the text stays one quoted SQL literal, e.g. O'Neil
                    // becomes 'O''Neil'.
                    return '\'' + CastToString((string)value,
                        domains.GetStringDomain(TurboDBType.WideString, ((string)value).Length, true)).Replace("'", "''") + '\'';
                case TurboDBType.SmallInt:
                case TurboDBType.Byte:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                    // Integer values go through ConvertToString with cast set to true; in this
                    // base class that always throws a cast error, so rendering works only where a
                    // subclass overrides it.
                    return ConvertToString((long)value,
                        domains.GetStringDomain(TurboDBType.WideString, 20, true), true);
                case TurboDBType.Float:
                    // Float values go through CastToString(double), which in this base class
                    // always throws; rendering works only where a subclass overrides it.
                    return CastToString((double)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true));
                case TurboDBType.Time:
                    // Date and time literals are prefixed with their SQL keyword and quoted, e.g.
                    // TIME'...', so the parser reads them with the matching type.
                    return "TIME'" + CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + '\'';
                case TurboDBType.Date:
                    return "DATE'" + CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + '\'';
                case TurboDBType.DateTime:
                    return "TIMESTAMP'" + CastToString((DateTime)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true)) + '\'';
                case TurboDBType.Guid:
                    return CastToString((System.Guid)value,
                        domains.GetStringDomain(TurboDBType.WideString, 40, true));
                case TurboDBType.Boolean:
                    // Boolean values are stored as long: zero renders as FALSE and any other
                    // number as TRUE; the length of 5 fits FALSE.
                    return CastToString(!((long)value==0),
                        domains.GetStringDomain(TurboDBType.WideString, 5, true));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the data type of the result of a sum calculation where the
        /// described data type is the left hand parameter.
        /// </summary>
        /// <param name="otherDataType">The other (right hand) data type.</param>
        /// <returns>The resulting data type.</returns>
        internal virtual Domain GetSumDataType(Domain otherDataType)
        {
            if (this.IsIntegerType && otherDataType.IsIntegerType)
                return domains.GetDomain(
                    TurboDBType.LargeInt, this.Nullable || otherDataType.Nullable);
            if (this.IsNumericType && otherDataType.IsNumericType)
                return domains.GetDomain(
                    TurboDBType.Float, this.Nullable || otherDataType.Nullable);
            // Two plain String operands return the registered String domain from the domain list
            // rather than one sized to the sum; that earlier match means the length-summing branch
            // below only runs when at least one side is WideString.
            if (this.BaseType == TurboDBType.String && otherDataType.BaseType == TurboDBType.String)
                return domains.GetDomain(
                    TurboDBType.String, this.Nullable || otherDataType.Nullable);
            if (this.IsStringType && otherDataType.IsStringType)
            {
                // Concatenating two strings adds their maximum lengths, so a CHAR(10) plus a
                // WCHAR(20) yields a WCHAR(30); the result is wide if either side is wide. The sum
                // stops at int.MaxValue, the length of a string parameter.
                int maxLength = (int)Math.Min((long)((StringDomain)this).MaxLength + ((StringDomain)otherDataType).MaxLength, int.MaxValue);
                TurboDBType targetType = (this.baseType == TurboDBType.WideString || otherDataType.baseType == TurboDBType.WideString) ?
                    TurboDBType.WideString : TurboDBType.String;
                return domains.GetStringDomain(targetType, maxLength,
                     this.Nullable || otherDataType.Nullable);
            }
            
            // Adding a number to a date or time keeps the date or time domain.
            if (IsDateTimeType && otherDataType.IsNumericType)
                return this;
                        
            return null;
        }

        /// <summary>
        /// Returns the data type of the result of a difference calculation where the
        /// described data type is the left hand parameter.
        /// </summary>
        /// <param name="otherDataType">The other (right hand) data type.</param>
        /// <returns>The resulting data type.</returns>
        internal virtual Domain GetDiffDataType(Domain otherDataType)
        {
            if (this.IsIntegerType && otherDataType.IsIntegerType)
                return domains.GetDomain(
                    TurboDBType.LargeInt, this.Nullable || otherDataType.Nullable);
            if (this.IsNumericType && otherDataType.IsNumericType)
                return domains.GetDomain(
                    TurboDBType.Float, this.Nullable || otherDataType.Nullable);
            if (this.BaseType == TurboDBType.String && otherDataType.BaseType == TurboDBType.String)
                return domains.GetDomain(
                    TurboDBType.String, this.Nullable || otherDataType.Nullable);
            if (this.IsStringType && otherDataType.IsStringType)
                return domains.GetDomain(
                    TurboDBType.WideString, this.Nullable || otherDataType.Nullable);
            if (IsDateTimeType && otherDataType.IsNumericType)
                return this;
            // Date minus Date yields Integer, while any pair that includes a timestamp yields
            // Float, so this check must come before the broader one below.
            if (this.baseType == TurboDBType.Date && otherDataType.BaseType == TurboDBType.Date)
                return domains.GetDomain(
                    TurboDBType.Integer, this.Nullable || otherDataType.Nullable);
            if ((this.baseType == TurboDBType.Date || this.baseType == TurboDBType.DateTime) && 
                (otherDataType.BaseType == TurboDBType.Date || otherDataType.BaseType == TurboDBType.DateTime))
                return domains.GetDomain(
                    TurboDBType.Float, this.Nullable || otherDataType.Nullable);
            // Time minus Time yields a Float, not a Time.
            if (this.baseType == TurboDBType.Time && otherDataType.BaseType == TurboDBType.Time)
                return domains.GetDomain(
                    TurboDBType.Float, this.Nullable || otherDataType.Nullable);
                        
            return null;
        }

        internal static DomainList Domains
        {
            get { return domains; }
        }
        
        internal static TurboDBException CreateConvertError(object value, Domain fromDomain, Domain toDomain)
        {
            // A null value leaves the value out of the message rather than calling ToString on it.
            if (value == null)
                return new TurboDBException(string.Format(
                    "Cannot convert value from {0} to {1}", fromDomain.SqlText, toDomain.SqlText));
            else
                return new TurboDBException(string.Format(
                    "Cannot convert value {0} from {1} to {2}", value.ToString(), fromDomain.SqlText, toDomain.SqlText));
        }

        internal static TurboDBException CreateCastError(object value, Domain fromDomain, Domain toDomain)
        {
            if (value == null)
                return new TurboDBException(string.Format(
                    "Cannot cast value from {0} to {1}", fromDomain.SqlText, toDomain.SqlText));
            else
                return new TurboDBException(string.Format(
                    "Cannot cast value {0} from {1} to {2}", value.ToString(), fromDomain.SqlText, toDomain.SqlText));
        }

        internal static string ObjectSqlText(object obj)
        {
            // Null references are rejected; database nulls must be passed as DBNull.
            if (obj == null)
                throw new TurboDBInternalException("Null is not a valid value.");
            if (Convert.IsDBNull(obj))
                return "NULL";
            // Strings are quoted with single quotes doubled; other objects use their own ToString,
            // which may depend on the current culture.
            if (obj is String)
                return '\'' + ((string)obj).Replace("'", "''") + '\'';
            return obj.ToString();
        }

        internal Domain(TurboDBType baseType, bool nullable)
        {
            this.baseType = baseType;
            this.nullable = nullable;
        }

        /// <summary>
        /// Each base type maps to the class that holds its values; Enum and Link are stored as
        /// integers.
        /// </summary>
        internal DataValue CreateDataValue()
        {
            switch (baseType)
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
                default:
                    // Unknown and Relation have no value representation and fail here.
                    throw new InvalidOperationException(string.Format("Values of type {0} are not supported", SqlText));
            }
        }

        /// <summary>Indicates whether null values are allowed for this domain.</summary>
        protected bool nullable;

        /// <summary>The turbo DB primitve type of this domain.</summary>
        protected TurboDBType baseType;

        #endregion

        /// <summary>
        /// One shared list of domains serves every instance through Domains and domains.
        /// </summary>
        static DomainList domains = new DomainList();
    }


    /// <summary>
    /// The UniversalDomain class is used internally to deal with uknown domains in complex expressions.
    /// </summary>
    internal class UniversalDomain : Domain
    {
        /// <summary>
        /// The universal domain always allows null because its type is not known.
        /// </summary>
        internal UniversalDomain()
            : base(TurboDBType.Unknown, true)
        {
        }

        internal UniversalDomain(UniversalDomain source)
            : base(source)
        {
        }

        internal override Domain Clone()
        {
            return new UniversalDomain(this);
        }
    }


    /// <summary>
    /// The SimpleDomain class is used for primitive data types with a fixed representation.
    /// </summary>
    internal class SimpleDomain : Domain
    {

        #region Internal Operations

        internal SimpleDomain(TurboDBType dataType, bool nullable)
            : base(dataType, nullable)
        {
        }

        internal SimpleDomain(SimpleDomain source)
            : base(source)
        {
        }

        internal override Domain Clone()
        {
            return new SimpleDomain(this);
        }

        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            if (otherDomain.BaseType == this.BaseType)
                return GetNullableDomain(this.Nullable || otherDomain.Nullable);
            return null;
        }

        internal override object MinimumValue
        {
            get
            {
                switch (baseType)
                {
                    case TurboDBType.Date:
                        return DateTime.MinValue;
                    case TurboDBType.Guid:
                        return System.Guid.Empty;
                    // Blob values have no ordering, so asking for a bound throws instead of
                    // returning null.
                    case TurboDBType.Blob:
                        throw new TurboDBException("Cannot calculate minimum value of a blob domain");
                    default:
                        return base.MinimumValue;
                }
            }
        }

        internal override object MaximumValue
        {
            get
            {
                switch (baseType)
                {
                    case TurboDBType.Date:
                        return DateTime.MaxValue;
                    case TurboDBType.Guid:
                        // The all-ones GUID is used as the top of the Guid range, paired with
                        // Guid.Empty as the bottom.
                        return new System.Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
                    case TurboDBType.Blob:
                        throw new TurboDBException("Cannot calculate maximum value of a blob domain");
                    default:
                        return base.MaximumValue;
                }
            }
        }

        /// <summary>
        /// Besides the same type, only Date widens implicitly, to DateTime.
        /// </summary>
        internal override bool CanConvertTo(Domain targetDomain)
        {
            return ((targetDomain.BaseType == this.baseType) ||
                (this.baseType == TurboDBType.Date &&
                 targetDomain.BaseType == TurboDBType.DateTime));
        }

        internal override void CastFromString(string value, FieldBase targetValue)
        {

            switch (baseType)
            {
                case TurboDBType.Date:
                    targetValue.SetDateTime(CastToDateTime(value), false);
                    return;
                case TurboDBType.Guid:
                    targetValue.SetGuid(CastToGuid(value), false);
                    return;
                // Blob columns accept string input directly.
                case TurboDBType.Blob:
                    targetValue.SetString(value, false);
                    return;
            }
        }

        internal override void ConvertFromString(string value, FieldBase targetValue)
        {
            switch (baseType)
            {
                default:
                    base.ConvertFromString(value, targetValue);
                    return;
            }
        }
        #endregion
    }


    /// <summary>
    /// Objects of the StringDomain class are used to store variable length strings.
    /// </summary>
    internal class StringDomain : Domain
    {

        internal StringDomain(TurboDBType baseType, bool nullable, int maxLength)
            : base(baseType, nullable)
        {
            // Zero is a valid length; only negative values are rejected.
            if (maxLength < 0)
                throw new TurboDBException("Length of strings must be non-negative.");
            this.maxLength = maxLength;
        }

        internal StringDomain(StringDomain source)
            : base(source)
        {
            maxLength = source.maxLength;
        }

        internal override Domain Clone()
        {
            return new StringDomain(this);
        }

        /// <summary>
        /// Gets the maximum string length which can be stored in a value of this domain.
        /// </summary>
        /// <value>The maximum string length which can be stored in a value of this domain.</value>
        internal int MaxLength
        {
            get { return maxLength; }
        }

        internal override string SqlText
        {
            get
            {
                string res = base.SqlText;
                // Only fixed-length text types show their length, e.g. CHAR(20); memo types have
                // no length in their name.
                if (baseType == TurboDBType.String || baseType == TurboDBType.WideString)
                    res = res + '(' + maxLength.ToString() + ')';
                return res;
            }
        }

        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            Domain res = null;
            switch (this.BaseType)
            {
                case TurboDBType.String:
                    if (otherDomain.BaseType == TurboDBType.String)
                        res = Domains.GetStringDomain(TurboDBType.String,
                            Math.Max(maxLength, ((StringDomain)otherDomain).MaxLength), this.Nullable || otherDomain.Nullable);
                    break;
                case TurboDBType.Memo:
                    // A Memo absorbs a String and keeps its own domain; WideString does not
                    // combine with Memo here, so the pair has no supertype.
                    if (otherDomain.BaseType == TurboDBType.String || otherDomain.BaseType == TurboDBType.Memo)
                        res = this.GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;
                case TurboDBType.WideString:
                    if (otherDomain.BaseType == TurboDBType.String || otherDomain.BaseType == TurboDBType.WideString)
                        res = Domains.GetStringDomain(TurboDBType.WideString,
                        Math.Max(maxLength, ((StringDomain)otherDomain).MaxLength), this.Nullable || otherDomain.Nullable);
                    break;
                case TurboDBType.WideMemo:
                    if (otherDomain.BaseType == TurboDBType.String || otherDomain.BaseType == TurboDBType.WideString
                         || otherDomain.BaseType == TurboDBType.Memo || otherDomain.BaseType == TurboDBType.WideMemo)
                        res = this.GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;
            }
            return res;
        }

        internal override object MinimumValue
        {
            get { return this.MinimumString; }
        }

        internal string MinimumString
        {
            get { return string.Empty; }
        }

        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetString(this.MinimumString, false);
        }

        internal override object MaximumValue
        {
            get { return MaximumString; }
        }

        internal string MaximumString
        {
            get
            {
                switch (baseType)
                {
                    case TurboDBType.String:
                        // The String maximum uses character code 254 (byte.MaxValue - 1), repeated
                        // maxLength times, as the greatest value of this domain.
                        return new string((char)(byte.MaxValue - 1), maxLength);
                    case TurboDBType.WideString:
                        // The WideString maximum is a string of maxLength characters each at the
                        // top UTF-16 code unit, so no value of that length compares greater; with
                        // maxLength 3 it is three U+FFFF characters.
                        return new string((char)(UInt16.MaxValue - 0), maxLength);
                    default:
                        throw new TurboDBException("Cannot determine greatest string for memo or wide memo");
                }
            }
        }

        internal override void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetString(this.MaximumString, false);
        }

        /// <summary>
        /// Narrow text widens to wide text and short text to memo, never the other way round.
        /// </summary>
        internal override bool CanConvertTo(Domain targetDomain)
        {
            switch (baseType)
            {
                case TurboDBType.String:
                    return (targetDomain.BaseType == TurboDBType.String ||
                            targetDomain.BaseType == TurboDBType.WideString ||
                            targetDomain.BaseType == TurboDBType.Memo ||
                            targetDomain.BaseType == TurboDBType.WideMemo);
                case TurboDBType.WideString:
                    return (targetDomain.BaseType == TurboDBType.WideString ||
                            targetDomain.BaseType == TurboDBType.WideMemo);
                case TurboDBType.Memo:
                    return (targetDomain.BaseType == TurboDBType.Memo ||
                            targetDomain.BaseType == TurboDBType.WideMemo);
                case TurboDBType.WideMemo:
                    return (targetDomain.BaseType == TurboDBType.WideMemo);
                default:
                    return false;
            }
        }

        internal override void CastFromString(string value, FieldBase targetValue)
        {

            switch (baseType)
            {
                case TurboDBType.String:
                case TurboDBType.Memo:
                case TurboDBType.WideString:
                case TurboDBType.WideMemo:
                    string str;
                    // Values longer than maxLength are cut, not rejected; with maxLength 5,
                    // "abcdefg" is stored as "abcde".
                    if (value.Length <= maxLength)
                        str = value;
                    else
                        str = value.Substring(0, maxLength);
                    targetValue.SetString(str, false);
                    break;
                default:
                    throw CreateCastError(value, Domains.GetDomain(TurboDBType.WideString, true), this);
            }
        }

        int maxLength;
    }
}
