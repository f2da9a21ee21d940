/*
 * Maps an enumeration column's named values to 1-based integers: the first name is 1, the last is
 * the array length, and 0 is never valid. Because it extends IntegerDomain, values travel as
 * longs, and the Minimum/MaximumInteger overrides bound them to 1..Length. String input goes
 * through GetEnumValue, and string output through GetEnumString or ConvertToString; both index the
 * array with value - 1.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Represents an enumeration domain.
    /// </summary>
    /// <remarks> 
    /// Enumeration values are always stored as indexes in the database's internal domain.
    /// When casting values, they are always converted into their string representation.
    /// </remarks>
    internal class EnumDomain : IntegerDomain
    {
        #region Construction

        internal EnumDomain(string[] enumValues, bool nullable)
            : base(TurboDBType.Enum, nullable)
        {
            // The caller's array is kept by reference, so later changes to it show through this
            // domain; only the copy constructor clones it.
            this.enumValues = enumValues;
        }


        internal EnumDomain(EnumDomain source)
            : base(source)
        {
            this.enumValues = (string[])source.enumValues.Clone();
        }


        internal override Domain Clone()
        {
            return new EnumDomain(this);
        }

        #endregion


        #region Properties and Methods

        internal override string SqlText
        {
            // For values red and green this is the name from GetDataTypeName followed by
            // "(red,green)". GetSuperDomain and the error messages rely on this text.
            get { return Domain.GetDataTypeName(baseType) + "(" + String.Join(",", this.enumValues) + ")"; }
        }

        internal string[] EnumValues
        {
            // Returns the internal array itself, not a copy.
            get { return enumValues; }
        }


        internal string GetEnumString(int value)
        {
            // With values red and green, 2 gives "green", while 0 or 3 throw.
            if (value < 1 || value > enumValues.Length)
            {
                string msg = "'{0}' is not a valid numeric value for enumeration type '{1}'.";
                throw new TurboDBException(msg, null, value, this.SqlText);
            }
            else
                return enumValues[value - 1];
        }

        internal long GetEnumValue(string enumString)
        {
            int result = 0;
            // The first match wins, so a duplicated name returns the lower index. The result stays
            // 0 when nothing matches, which is why 0 signals failure.
            for (int i = 0; i < enumValues.Length; i++)
            {
                if (enumValues[i].IsTdbIdentifierEqual(enumString))
                {
                    result = i + 1;
                    break;
                }		
            }
            if (result == 0) {
                string msg = "'{0}' is not an allowed value for '{1}'";
                throw new TurboDBException(msg, null, enumString, this.SqlText);
            }
            return result;
        }

        internal override string GetValueSqlText(object value)
        {
            // The value must be a boxed long: it is unboxed, narrowed to int and its name wrapped
            // in single quotes, so 1 gives 'red'.
            return string.Format("'{0}'", GetEnumString((int)(long)value));
        }


        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            // Two enums combine only when their SqlText matches ignoring case, meaning the same
            // value names in the same order; any other domain, plain integers included, yields
            // null.
            if (otherDomain is EnumDomain && ((EnumDomain)otherDomain).SqlText.Equals(this.SqlText, StringComparison.InvariantCultureIgnoreCase))
                return GetNullableDomain(this.Nullable || otherDomain.Nullable);
            else
                return null;
        }


        internal override long MinimumInteger
        {
            get { return MinimumEnumValue; }
        }


        internal long MinimumEnumValue
        {
            get { return 1; }
        }


        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MinimumEnumValue, false);
        }


        internal override long MaximumInteger
        {
            get { return MaximumEnumValue; }
        }


        internal long MaximumEnumValue
        {
            // With an empty value list this is 0, below the minimum of 1, so no value is in range.
            get { return enumValues.Length; }
        }


        internal override void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MaximumEnumValue, false);
        }


        internal override void ConvertFromString(string value, FieldBase targetValue)
        {
            targetValue.SetLong(GetEnumValue(value), false);
        }


        internal override void CastFromString(string value, FieldBase targetValue)
        {
            ConvertFromString(value, targetValue);
        }

		internal override string ConvertToString(long value, StringDomain targetDomain, bool cast)
		{
			// The value must already lie in 1..Length, as GetEnumValue produces. The cast flag is
			// not used here, and a null target returns the name without Cut.
			if (targetDomain == null) return enumValues[value - 1];
			else return enumValues[value - 1].Cut(targetDomain.MaxLength);
		}

        internal override bool CanConvertTo(Domain targetDomain)
        {
            // Conversion is allowed only to this very instance, compared by reference, or to a
            // string domain; other integer domains are refused.
            return (object)targetDomain == (object)this || targetDomain.IsStringType;
        }

        #endregion


        #region Fields

        private string[] enumValues;

        #endregion

    }
}
