/*
 * Describes Date, Time and DateTime columns whose precision must be 2, 3 or 4; the constructor
 * checks it once and Clone copies it. The precision appears in the SQL text, sets the precision of
 * a combined domain in GetSuperDomain, and is passed to the formatting helpers when Time or
 * DateTime values are cast to strings. All three types store their values as DateTime on a
 * FieldBase; only Time has its own upper bound.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Represents a time domain (requires a precision) or a date domain (without time).
    /// </summary>
    internal class TimeDomain : Domain
    {
        #region Construction

        internal TimeDomain(TurboDBType baseType, byte precision, bool nullable)
            : base(baseType, nullable)
        {
            // The range applies to Date as well, so a Date domain also needs a precision from 2 to
            // 4; 1 or 5 throw.
            if (precision < 2 || precision > 4)
                throw new TurboDBException("Invalid time precision");
            else
                this.precision = precision;
        }


        internal TimeDomain(TimeDomain source)
            : base(source)
        {
            this.precision = source.precision;
        }


        internal override Domain Clone()
        {
            return new TimeDomain(this);
        }

        #endregion


        #region Properties and Methods

        internal byte Precision
        {
            get { return precision; }
        }

                
        internal override string SqlText
        {
            // A DateTime of precision 3 appends "(3)" to the base text.
            get { return base.SqlText + "(" + precision + ")"; }
        }


        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            // Time combines only with Time. DateTime takes Date unchanged, and takes Time or
            // DateTime at the higher precision, so DateTime(2) with Time(4) gives DateTime(4). A
            // Date receiver, or Time with DateTime, gives null, so the wider domain must be the
            // receiver. Nullability is the OR of both sides.
            switch (this.BaseType)
            {
                case TurboDBType.Time:
                    if (otherDomain.BaseType == TurboDBType.Time)
                        return Domain.Domains.GetTimeDomain(TurboDBType.Time, 
                            Math.Max(Precision, ((TimeDomain)otherDomain).Precision), this.Nullable || otherDomain.Nullable);
                    break;

                case TurboDBType.DateTime:
                    if (otherDomain.BaseType == TurboDBType.Date)
                        return GetNullableDomain(this.Nullable || otherDomain.Nullable);
                    else if (otherDomain.BaseType == TurboDBType.Time || otherDomain.BaseType == TurboDBType.DateTime)
                        return Domain.Domains.GetTimeDomain(TurboDBType.DateTime, 
                            Math.Max(Precision, ((TimeDomain)otherDomain).Precision), this.Nullable || otherDomain.Nullable);
                    break;
            }
            return null;
        }


        internal override object MinimumValue
        {
            get { return this.MinimumTime; }
        }


        internal DateTime MinimumTime
        {
            get
            {
                // Every base type starts at DateTime.MinValue; the switch only mirrors the shape
                // of MaximumTime.
                switch (this.BaseType)
                {
                    case TurboDBType.Date: return DateTime.MinValue;
                    case TurboDBType.Time: return DateTime.MinValue;
                    case TurboDBType.DateTime: return DateTime.MinValue;
                    default: return DateTime.MinValue;
                }
            }
        }


        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetDateTime(this.MinimumTime, false);
        }


        internal override object MaximumValue
        {
            get { return this.MaximumTime; }
        }


        internal DateTime MaximumTime
        {
            get
            {
                switch (this.BaseType)
                {
                    // Time stops at 23:59:59.999 on the date of DateTime.MinValue, while Date and
                    // DateTime may reach DateTime.MaxValue.
                    case TurboDBType.Time: return maximumTimeValue;
                    case TurboDBType.Date: return DateTime.MaxValue;
                    case TurboDBType.DateTime: return DateTime.MaxValue;
                    default: return DateTime.MaxValue;
                }
            }
        }


        internal override void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetDateTime(this.MaximumTime, false);
        }


        internal override bool CanConvertTo(Domain targetDomain)
        {
            // Conversion is allowed exactly when both source and target are Date, Time or
            // DateTime.
            switch (targetDomain.BaseType)
            {
                case TurboDBType.Date:
                case TurboDBType.Time: // caution, case base type DateTime and Time have a different representation
                case TurboDBType.DateTime:
                    switch (this.baseType)
                    {
                        case TurboDBType.Date:
                        case TurboDBType.Time:
                        case TurboDBType.DateTime:
                            return true;
                        default:
                            return false;
                    }
                default:
                    return false;
            }
        }


        internal override void ConvertFromDateTime(DateTime value, FieldBase targetValue) 
        {
            targetValue.SetDateTime(value, false);
        }


        internal override void CastFromString(string value, FieldBase targetValue)
        {
            targetValue.SetDateTime(CastToDateTime(value), false);
        }


        internal override string CastToString(DateTime value, StringDomain targetDomain)
        {
            // A null target means no length limit, using Int32.MaxValue for Cut.
            int targetStringLength = (targetDomain != null) ? targetDomain.MaxLength : Int32.MaxValue;
            switch (this.baseType)
            {
                // DateTime and Time are formatted by GetDateTimeString or GetTimeString with this
                // domain's precision; a Date domain yields null.
                case TurboDBType.DateTime: return value.GetDateTimeString(this.precision).Cut(targetStringLength);
                case TurboDBType.Time: return value.GetTimeString(this.precision).Cut(targetStringLength);
                default: return null;
            }
        }

        #endregion


        #region Fields

        private byte precision;
        /// <summary>
        /// Static, so it is built once and shared by all instances.
        /// </summary>
        static DateTime maximumTimeValue = new DateTime(1, 1, 1, 23, 59, 59, 999);

        #endregion

    }
}
