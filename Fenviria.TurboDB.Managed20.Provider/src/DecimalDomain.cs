/*
 * Describes floating-point columns with a fixed precision: it builds the SQL type name, decides
 * which domains a float combines with or converts to, supplies the double value range, and writes
 * strings and integers into a FieldBase as doubles. The precision byte is set at construction and
 * copied by Clone. It drives both the SQL text and the number of decimals when a value is cast to
 * a string.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Represents a floating point domain.
    /// </summary>
    internal class DecimalDomain : Domain
    {
        #region Construction

        internal DecimalDomain(byte precision, bool nullable)
            : base(TurboDBType.Float, nullable)
        {
            this.precision = precision;
        }


        internal DecimalDomain(DecimalDomain source)
            : base(source)
        {
            this.precision = source.precision;
        }


        internal override Domain Clone()
        {
            return new DecimalDomain(this);
        }

        #endregion


        #region Properties and Methods

        internal byte Precision
        {
            get { return precision; }
        }


        internal override string SqlText
        {
            // For example, precision 4 gives "DOUBLE(4)".
            get { return string.Format("DOUBLE({0})", this.precision); }
        }


        internal override Domain GetInvertedDomain(bool isInverted)
        {
            // Inversion does not change a floating-point domain, so the same instance is returned
            // whatever isInverted is.
            return this;
        }


        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            // A null result means the two domains have no common super domain; this is the case
            // for any base type not tested below.
            Domain newDomain = null;
            // Mixing a float with any integer type keeps this float domain and only ORs the
            // nullability, so DOUBLE(2) NOT NULL with a nullable Integer gives a nullable
            // DOUBLE(2); two floats take the larger precision, so DOUBLE(2) with DOUBLE(5) gives
            // DOUBLE(5).
            if (otherDomain.BaseType == TurboDBType.AutoInc ||
                otherDomain.BaseType == TurboDBType.Byte ||
                otherDomain.BaseType == TurboDBType.Integer ||
                otherDomain.BaseType == TurboDBType.LargeInt ||
                otherDomain.BaseType == TurboDBType.SmallInt)
                newDomain = GetNullableDomain(this.Nullable || otherDomain.Nullable);
            else if (otherDomain.BaseType == TurboDBType.Float)
                // require the highest precision
                newDomain = Domain.Domains.GetDecimalDomain(Math.Max(Precision, 
                    ((DecimalDomain)otherDomain).Precision), this.Nullable || otherDomain.Nullable);
            return newDomain;
        }


        internal override object MinimumValue
        {
            get { return this.MinimumDouble; }
        }


        internal double MinimumDouble
        {
            // Double.MinValue is the most negative finite double, not the smallest positive one,
            // so the range covers all finite doubles.
            get { return Double.MinValue; }
        }


        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetDouble(this.MinimumDouble, false);
        }


        internal override object MaximumValue
        {
            get { return this.MaximumDouble; }
        }


        internal double MaximumDouble
        {
            get { return Double.MaxValue; }
        }


        internal void SetMaximumValue(DataValue dataValue)
        {
            dataValue.SetDouble(this.MaximumDouble, false);
        }


        internal override bool CanConvertTo(Domain targetDomain)
        {
            // Only targets whose base type is Float are accepted; integer and string targets are
            // refused.
            switch (targetDomain.BaseType)
            {
                case TurboDBType.Float:
                    return true;
                default: return false;
            }
        }


        internal override void CastFromString(string value, FieldBase targetValue)
        {
            targetValue.SetDouble(CastToDouble(value), false);
        }


        internal override string CastToString(double value, StringDomain targetDomain)
        {
            // The format is "f" followed by the precision, so precision 2 turns 3.14159 into
            // "3.14". The invariant culture keeps the dot as the separator, and the text is then
            // passed through Cut with the target's MaxLength.
            string format;
            if (precision >= 0)
                format = "f" + precision;   // Fixed point
            else
                format = "G14";             // Default
            return value.ToString(format, System.Globalization.CultureInfo.InvariantCulture).Cut(targetDomain.MaxLength);
        }


        internal override void ConvertFromLong(long value, FieldBase targetValue)
        {
            // The long widens implicitly to double, so magnitudes above 2^53 may lose their lowest
            // digits.
            targetValue.SetDouble(value, false);
        }

        #endregion


        #region Fields

        /// <summary>
        /// Number of decimals; only the constructors set it.
        /// </summary>
        private byte precision;

        #endregion
    }
}
