/*
 * Covers the integer-valued domains Boolean, Byte, SmallInt, Integer, LargeInt and AutoInc, all
 * carried as longs in a FieldBase. The base type selects the value range, the widening rules in
 * GetSuperDomain and how strings and doubles are parsed. CheckInteger tests a long against
 * MinimumInteger and MaximumInteger. Those two properties are virtual, so EnumDomain supplies its
 * own bounds and inherits the check and the setters unchanged.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Represents a domain with an integer base type, inlcuding Boolean, Byte, SmallInt, 
    /// Integer and LargeInt.
    /// </summary>
    internal class IntegerDomain : Domain
    {
        #region Construction

        internal IntegerDomain(TurboDBType dataType, bool nullable)
            : base(dataType, nullable)
        {
        }


        internal IntegerDomain(IntegerDomain source)
            : base(source)
        {
        }


        internal override Domain Clone()
        {
            return new IntegerDomain(this);
        }

        #endregion


        #region Properties and Methods

        internal override string SqlText
        {
            // The SQL text is only the type name; integer types carry no parameters.
            get { return GetDataTypeName(baseType); }
        }


        internal override Domain GetReadOnlyDomain()
        {
            // An AutoInc column reads back as a plain Integer with the same nullability.
            if (baseType == TurboDBType.AutoInc)
                return Domain.Domains.GetDomain(TurboDBType.Integer, nullable);
            else return base.GetReadOnlyDomain();
        }


        internal override Domain GetInvertedDomain(bool isInverted)
        {
            // Only a Byte changes on inversion, becoming SmallInt; every other case, including
            // Byte when isInverted is false, returns this.
            if (isInverted && baseType == TurboDBType.Byte)
                return Domain.Domains.GetDomain(TurboDBType.SmallInt, nullable);
            else
                return this;
        }


        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            // Each case accepts only base types that are narrower or equal, so the wider domain
            // must be the receiver: Integer with Byte gives Integer, but Byte with Integer gives
            // null. Nullability is the OR of both sides, and no integer type combines with Float
            // here.
            switch (this.BaseType)
            {
                case TurboDBType.Boolean:
                    if (otherDomain.BaseType == TurboDBType.Boolean)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;

                case TurboDBType.Byte:
                    if (otherDomain.BaseType == TurboDBType.Boolean || otherDomain.BaseType == TurboDBType.Byte)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;

                case TurboDBType.SmallInt:
                    if (otherDomain.BaseType == TurboDBType.Boolean ||
                        otherDomain.BaseType == TurboDBType.Byte ||
                        otherDomain.BaseType == TurboDBType.SmallInt)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;

                // AutoInc never survives a combination: two AutoInc domains, or AutoInc with a
                // smaller type, give a plain Integer.
                case TurboDBType.AutoInc:
                    if (otherDomain.BaseType == TurboDBType.Boolean ||
                        otherDomain.BaseType == TurboDBType.Byte ||
                        otherDomain.BaseType == TurboDBType.SmallInt ||
                        otherDomain.BaseType == TurboDBType.AutoInc)
                        return Domain.Domains.GetDomain(TurboDBType.Integer, this.Nullable | otherDomain.Nullable);
                    break;

                case TurboDBType.Integer:
                    if (otherDomain.BaseType == TurboDBType.Boolean ||
                        otherDomain.BaseType == TurboDBType.AutoInc ||
                        otherDomain.BaseType == TurboDBType.Byte ||
                        otherDomain.BaseType == TurboDBType.Integer ||
                        otherDomain.BaseType == TurboDBType.SmallInt)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;

                case TurboDBType.LargeInt:
                    if (otherDomain.BaseType == TurboDBType.Boolean ||
                        otherDomain.BaseType == TurboDBType.AutoInc ||
                        otherDomain.BaseType == TurboDBType.Byte ||
                        otherDomain.BaseType == TurboDBType.Integer ||
                        otherDomain.BaseType == TurboDBType.LargeInt ||
                        otherDomain.BaseType == TurboDBType.SmallInt)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    break;
            }
            // Null for any base type not handled above, or for any pairing that would need a wider
            // type than the receiver.
            return null;
        }


        internal override object MinimumValue
        {
            get { return this.MinimumInteger; }
        }



        /// <summary>
        /// Virtual so that subclasses can narrow the range; base types not listed fall back to 0.
        /// </summary>
        internal virtual long MinimumInteger
        {
            get
            {
                switch (this.BaseType)
                {
                    case TurboDBType.Boolean: return 0;
                    case TurboDBType.Byte: return 0;
                    case TurboDBType.SmallInt: return Int16.MinValue;
                    case TurboDBType.Integer: return Int32.MinValue;
                    case TurboDBType.LargeInt: return Int64.MinValue;
                    // AutoInc counts from 1 and shares Integer's upper limit.
                    case TurboDBType.AutoInc: return 1;
                    default: return 0;
                }
            }
        }


        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MinimumInteger, false);
        }


        internal override object MaximumValue
        {
            get { return this.MaximumInteger; }
        }


        internal virtual long MaximumInteger
        {
            get
            {
                switch (this.BaseType)
                {
                    case TurboDBType.Boolean: return 1;
                    // Byte accepts 0..255, so CheckInteger(300) on a Byte domain throws.
                    case TurboDBType.Byte: return 255;
                    case TurboDBType.SmallInt: return Int16.MaxValue;
                    case TurboDBType.Integer: return Int32.MaxValue;
                    case TurboDBType.LargeInt: return Int64.MaxValue;
                    case TurboDBType.AutoInc: return Int32.MaxValue;
                    default: return 0;
                }
            }
        }


        internal override void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MaximumInteger, false);
        }

        /// <summary>
        /// Both bounds are inclusive: for SmallInt, -32768 and 32767 pass, while 32768 throws with
        /// the value and SqlText in the message.
        /// </summary>
        internal void CheckInteger(long value)
        {
            if ((value >= this.MinimumInteger) && (value <= this.MaximumInteger))
                return;
            string msg = "Value '{0}' outside range for domain '{1}'.";
            throw new TurboDBException(msg, null, value, SqlText);
        }


        internal override bool CanConvertTo(Domain targetDomain)
        {
            // Any integer base type may convert to any integer type, to Float or to Link. All
            // other targets, strings included, are refused.
            switch (this.BaseType)
            {
                case TurboDBType.Boolean:
                case TurboDBType.Byte:
                case TurboDBType.SmallInt:
                case TurboDBType.Integer:
                case TurboDBType.LargeInt:
                case TurboDBType.AutoInc:
                    switch (targetDomain.BaseType)
                    {
                        case TurboDBType.Boolean:
                        case TurboDBType.Byte:
                        case TurboDBType.SmallInt:
                        case TurboDBType.Integer:
                        case TurboDBType.LargeInt:
                        case TurboDBType.Float:
                        case TurboDBType.AutoInc:
                        case TurboDBType.Link:     // Used in compiled expressions when relational fields are compared
                            return true;
                        default: return false;
                    }
                default: return false;
            }
        }


        internal override void CastFromString(string value, FieldBase targetValue)
        {
            // Boolean.Parse accepts only "true" or "false" in any letter case, so "1" throws
            // FormatException. Other types use Int64.Parse, which throws on non-numeric text and
            // on overflow.
            if (this.baseType == TurboDBType.Boolean)
                targetValue.SetLong(Boolean.Parse(value) ? 1 : 0, false);
            else
                targetValue.SetLong(Int64.Parse(value), false);
        }


        internal override void CastFromDouble(double value, FieldBase targetValue)
        {
            ConvertFromDouble(value, targetValue);
        }


        internal override void ConvertFromDouble(double value, FieldBase targetValue)
        {
            // Math.Round rounds halves to even, so 2.5 stores 2 and 3.5 stores 4. The long is set
            // without a range check against this domain.
            targetValue.SetLong((long)Math.Round(value), false);
        }


        internal override string ConvertToString(long value, StringDomain targetDomain, bool cast)
        {
            // Only casts are formatted here; plain conversions defer to the base class.
            if (!cast) return base.ConvertToString(value, targetDomain, cast);
            // ToString uses the current culture. A null target means no length limit; otherwise
            // Cut gets the target's MaxLength.
            if (targetDomain == null) return value.ToString();
            else return value.ToString().Cut(targetDomain.MaxLength);
        }

        #endregion

    }
}
