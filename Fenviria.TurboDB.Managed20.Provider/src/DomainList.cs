/*
 * Keeps one shared list of Domain objects so that columns with the same base type, nullability and
 * type parameters reuse a single Domain instance. The constructor seeds the list, and the
 * parameterized getters (string, decimal, time, link, enum) search it linearly and append a new
 * domain when nothing matches. GetDomain(object) picks a domain that fits a runtime value, and
 * GetNullableDomain maps an existing domain to the one with the requested nullability. All reads
 * and writes lock the list itself.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class DomainList
	{
		internal DomainList()
		{
            // create default universal domain
            domains = new List<Domain>(100);
            // The universal domain is added first, and because lookups return the first match in
            // insertion order, the seeded domains below always win over later entries with the
            // same base type and nullability.
            domains.Add(new UniversalDomain());
			// create some often used domains
			for (TurboDBType type = 0; type <= TurboDBType.Guid; ++type)
			{
                switch (type)
                {
                    // exclude universal and system types from this domains
                    case TurboDBType.Unknown:
                    case TurboDBType.Enum:
                    case TurboDBType.Link:
                    case TurboDBType.Relation:
                        continue;
                }
                domains.Add(Domain.CreateDomainForTurboDBType(type, false));
				domains.Add(Domain.CreateDomainForTurboDBType(type, true));
			}
		}


		/// <summary>
		/// Returns null when no entry matches. AutoInc is folded into Integer, so both share one
		/// domain.
		/// </summary>
		internal Domain GetDomain(TurboDBType turboDBType, bool isNullable) {
			Domain result = null;
			lock (domains) {
				// Normalize AutoInc to Integer
				if (turboDBType == TurboDBType.AutoInc)
					turboDBType = TurboDBType.Integer;
				foreach (Domain domain in domains) {
					if (domain.BaseType == turboDBType && domain.Nullable == isNullable) {
						result = domain ;
						break;
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Nested calls to the other getters lock the same list again, which works because C# locks
		/// are reentrant on the same thread. A null value, or any type not listed (for example
		/// Int32), ends in the exception.
		/// </summary>
		internal Domain GetDomain(object value, bool isNullable) {
			Domain result;
			lock (domains) {
				if (value is string)
					result = GetStringDomain(TurboDBType.WideString, ((string)value).Length, isNullable);
				else if (value is DateTime) {
					// A value with no time part maps to Date, a value on 0001-01-01 with a time
					// part maps to Time, and anything else maps to DateTime. Midnight of
					// 0001-01-01 is caught by the first check and becomes Date.
					if ((DateTime)value == ((DateTime)value).Date)
						result = GetDomain(TurboDBType.Date, isNullable);
					else if (((DateTime)value).Date == new DateTime(1, 1, 1))
						result = GetDomain(TurboDBType.Time, isNullable);
					else
						result = GetDomain(TurboDBType.DateTime, isNullable);
				}
				else if (value is Double)
					result = GetDomain(TurboDBType.Float, isNullable);
				else if (value is Int64) {
                    // Chooses the smallest fitting type: 200 gives Byte, 300 or -1 give SmallInt,
                    // 40000 gives Integer, and 3000000000 gives LargeInt. Negative values never
                    // map to Byte.
                    if (((Int64)value > Int32.MaxValue) || ((Int64)value < Int32.MinValue))
                        result = GetDomain(TurboDBType.LargeInt, isNullable);
                    else if ((Int64)value > ((Int32)Int16.MaxValue) || ((Int64)value < Int16.MinValue))
						result = GetDomain(TurboDBType.Integer, isNullable);
					else if ((Int64)value > Byte.MaxValue || (Int64)value < 0)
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


        internal DecimalDomain GetDecimalDomain(byte precision, bool nullable)
        {
            DecimalDomain result = null;
            lock (domains)
            {
                foreach (Domain domain in domains)
                    if (domain.BaseType == TurboDBType.Float && domain.Nullable == nullable &&
                        ((DecimalDomain)domain).Precision == precision)
                    {
                        result = (DecimalDomain)domain;
                        break;
                    }
                if (result == null)
                {
                    result = new DecimalDomain(precision, nullable);
                    domains.Add(result);
                }
            }
			return result;
        }


        internal LinkDomain GetLinkDomain(TurboDBType columnType, String linkedTableName, bool nullable)
        {
            LinkDomain result = null;
			lock (domains) {
				foreach (Domain domain in domains)
					if (domain.BaseType == columnType && domain.Nullable == nullable &&
						((LinkDomain)domain).LinkedTableName.IsTdbIdentifierEqual(linkedTableName)) {
						result = (LinkDomain) domain;
						break;
					}
				if (result == null) {
				    result = new LinkDomain(columnType, linkedTableName, nullable);
					domains.Add(result);
				}
            }
			return result;
        }


        internal StringDomain GetStringDomain(TurboDBType turboDBType, int maxLength, bool nullable)
        {
            StringDomain result = null;
			lock (domains) {
				foreach (Domain domain in domains)
					if (domain.BaseType == turboDBType && domain.Nullable == nullable &&
						((StringDomain)domain).MaxLength == maxLength) {
						result = (StringDomain) domain;
						break;
					}
				if (result == null) {
					result = new StringDomain(turboDBType, nullable, maxLength);
					domains.Add(result);
				}
			}
			return result;
        }


        internal TimeDomain GetTimeDomain(TurboDBType baseType, byte precision, bool nullable)
        {
            TimeDomain result = null;
			lock (domains) {
				foreach (Domain domain in domains)
					if (domain.BaseType == baseType && domain.Nullable == nullable &&
						((TimeDomain) domain).Precision == precision) {
						result = (TimeDomain) domain;
						break;
					}
				if (result == null) {
					result = new TimeDomain(baseType, precision, nullable);
					domains.Add(result);
				}
			}
			return result;
        }


		internal EnumDomain GetEnumDomain(string[] enumValues, bool nullable) {
			EnumDomain result = null;
			lock (domains) {
				foreach (Domain domain in domains) {
					// Enum values must match element by element, in the same order, using ordinal
					// string equality.
					if (domain.BaseType == TurboDBType.Enum && domain.Nullable == nullable &&
						((EnumDomain)domain).EnumValues.Length == enumValues.Length) {
						bool isEqual = true;
						for (int i = 0; i < enumValues.Length; ++i) {
							if (enumValues[i] != ((EnumDomain)domain).EnumValues[i]) {
								isEqual = false;
								break;
							}
						}
						if (isEqual) {
							result = (EnumDomain)domain;
							break;
						}
					}
				}
				if (result == null) {
					// Stores a copy of the array, so later changes to the caller's array do not
					// alter the shared domain.
					result = new EnumDomain((string[])enumValues.Clone(), nullable);
					domains.Add(result);
				}
			}
			return result;
		}


		/// <summary>
		/// Chooses the getter by the domain's runtime type so that its parameters (length,
		/// precision, linked table, enum values) carry over. Only the nullability changes.
		/// </summary>
		public Domain GetNullableDomain(Domain domain, bool nullable) {
			Domain result;
			lock (domains) {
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


		#region Fields

		/// <summary>
		/// Initial capacity is 100. Entries are only ever added, never removed.
		/// </summary>
		private List<Domain> domains;

		#endregion
	}
}
