/*
 * Implements four SQL functions that can appear in expressions: the current record id of a named
 * table, CAST, EXTRACT and NULLIF. Each is built with its arguments and then prepared. Prepare
 * resolves argument domains, rejects type combinations it cannot handle and creates the `value`
 * holder of the result domain. DoCalculate writes into that holder on each evaluation, so Prepare
 * must run first. SqlText renders each function back to SQL, and Clone goes through a copy
 * constructor that carries over the function-specific state.
 */
using System;
using System.Globalization;

namespace Fenviria.TurboDBManaged {
	#region CurrentRecordIdFunction class
	/// <summary>
	/// A CurrentRecordId can be used as a function wherever a function is allowed.
	/// </summary>
	internal class CurrentRecordIdFunction : Function {
		/// <summary>
		/// Only the catalog services and the table name are kept here; the table itself is looked
		/// up in Prepare.
		/// </summary>
		internal CurrentRecordIdFunction (ICatalogServices catalogServices, string tableName) : base(FunctionType.CurrentRecordId) {
			this.catalogServices = catalogServices;
			this.tableName = tableName;
		}

		/// <summary>
		/// The copy takes over the catalog services and the table name, so a clone can be
		/// prepared on its own.
		/// </summary>
		internal CurrentRecordIdFunction (CurrentRecordIdFunction source) : base(source) {
			this.catalogServices = source.catalogServices;
			this.tableName = source.tableName;
			// Is copied again in Prepare method
			this.table = source.table;
		}

		#region Methods

		#region overrides of Factor class
		internal override Factor Clone () {
			return new CurrentRecordIdFunction(this);
		}

		#endregion

		#region overrides of Function class
		/// <summary>
		/// The table is looked up again on every Prepare, so a clone never relies on the copied
		/// reference. An unknown name throws. The result is a non-nullable integer value.
		/// </summary>
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare (primaryContext, secondaryContext, sessionServices);
			table = catalogServices.GetTable(tableName, false);
			if (table == null) throw new TurboDBException("Table '{0}' not found.", null, tableName);
			value = Domain.Domains.GetDomain(TurboDBType.Integer, false).CreateDataValue();
		}

		protected override void DoCalculate () {
			// Reads the table's current record id at evaluation time, so the result follows the
			// table's current position rather than a value fixed at Prepare.
			value.SetLong(table.GetCurrentRecordId(), false);
		}

		internal override void Unprepare () {
			base.Unprepare ();
		}
		#endregion

		#endregion

		#region Properties

		#region overrides of Expression class
		internal override string SqlText {
			// The table name is written inside single quotes exactly as given, e.g.
			// CurrentRecordId('Orders').
			get { return string.Format("CurrentRecordId('{0}')", tableName); }
		}
		#endregion

		#endregion

		#region Fields
		private ICatalogServices		catalogServices;
		private string					tableName;
		private Table						table;
		#endregion
	}
	#endregion

	#region CastFunction class
	/// <summary>
	/// A Cast function can be used as a function wherever a function is allowed.
	/// </summary>
	internal class CastFunction : Function {
		/// <summary>
		/// The target domain is not a constructor argument. SetTargetDomain must run before
		/// Prepare, SqlText or Clone, because each of them reads targetDomain.
		/// </summary>
		internal CastFunction (Expression argument) : base(FunctionType.Cast)  {
			arguments.Add(argument);
		}

		internal CastFunction (CastFunction source) : base(source) {
			// The copy gets a clone of the target domain rather than the source's reference.
			this.targetDomain = source.targetDomain.Clone();
		}

		#region Methods
		#region overrides of Factor class
		internal override Factor Clone () {
			return new CastFunction(this);
		}

		internal override string SqlText {
			get {
				return "CAST("+ arguments[0].SqlText +" AS "+ targetDomain.SqlText +")";
			}
		}

		/// <summary>
		/// Only the argument is prepared; base.Prepare is not called. The argument must be prepared
		/// before the castability check, because that check reads the argument's domain. The result
		/// holds the target domain, inverted when the function is negated.
		/// </summary>
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			arguments[0].Prepare(primaryContext, secondaryContext, sessionServices);
			if (!arguments[0].Domain.IsCastableTo(targetDomain)) throw new TurboDBException(string.Format("{0} cannot be cast to {1}", arguments[0].Domain.SqlText, targetDomain.SqlText));
			value = targetDomain.GetInvertedDomain(negative).CreateDataValue();
		}

		internal void SetTargetDomain (Domain domain) {
			targetDomain = domain;
		}

		protected override void DoCalculate () {
			base.DoCalculate ();
			// The result value has the target domain, so assigning the argument into it is where
			// the value changes type.
			value.Assign(arguments[0].Value, true);
		}

		#endregion
		#endregion

		#region Fields

		private Domain					targetDomain;
		#endregion
	}
	#endregion

	#region ExtractFunction class
	/// <summary>
	///  Extracts a part of a date, time or date-time value.
	/// </summary>
	internal class ExtractFunction : Function {
		public enum Part {
			Year,
			Month,
			Day,
			Week,
			WeekDay,
			WeekDayName,
			Hour,
			Minute,
			Second,
			Millisecond
		}

		#region Construction
		/// <summary>
		/// A single argument is stored. The part to extract is fixed for the lifetime of the
		/// object.
		/// </summary>
		internal ExtractFunction (Part part, Expression argument) : base(FunctionType.Extract) {
			this.part = part;
			arguments.Add(argument);
		}

		internal ExtractFunction (ExtractFunction source) : base(source) {
			this.part = source.part;
		}

		#endregion

		#region Methods
		#region overrides of Factor class
		internal override Factor Clone () {
			return new ExtractFunction(this);
		}
		#endregion

		#region overrides of Function class
		/// <summary>
		/// sessionServices is kept because DoCalculate needs the session culture for Week and
		/// WeekDayName. A Date or Time argument is checked first and then falls into the DateTime
		/// case, which picks the result type. Any other base type throws a conversion error to
		/// DateTime.
		/// </summary>
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			this.sessionServices = sessionServices;
			arguments[0].Prepare(primaryContext, secondaryContext, sessionServices);
			switch (arguments[0].Domain.BaseType) {
				case TurboDBType.Date:
					// The check relies on the order of Part: every member before Hour is a date
					// part and Hour onward are time parts. Reordering the enum changes which parts
					// a Date or Time accepts.
					if (part >= Part.Hour) throw new TurboDBException("Cannot extract {0} from a date value.", null, ExtractName);
					goto case TurboDBType.DateTime;
				case TurboDBType.Time:
					if (part < Part.Hour) throw new TurboDBException("Cannot extract {0} from a time value.", null, ExtractName);
					goto case TurboDBType.DateTime;
				case TurboDBType.DateTime:
					// Year and Millisecond need SmallInt because their values, such as 2024 or
					// 999, exceed a byte. Every other numeric part stays below 256, so it uses
					// Byte. All results are nullable, and numeric ones are inverted when negated.
					switch ( part) {
						case Part.Year:
						case Part.Millisecond:
							value = Domain.Domains.GetDomain(TurboDBType.SmallInt, true).GetInvertedDomain(negative).CreateDataValue();
							break;
						case Part.Month:
						case Part.Day:
						case Part.Week:
						case Part.WeekDay:
						case Part.Hour:
						case Part.Minute:
						case Part.Second:
							value = Domain.Domains.GetDomain(TurboDBType.Byte, true).GetInvertedDomain(negative).CreateDataValue();
							break;
						case Part.WeekDayName:
							value = Domain.Domains.GetStringDomain(TurboDBType.WideString, 20, true).CreateDataValue();
							break;
						default:
							throw new TurboDBException("Unexpected extract part '{0}'.", null, ExtractName, part);
					}
					break;
				default:
					throw Domain.CreateConvertError (null, arguments[0].Domain, Domain.Domains.GetDomain(TurboDBType.DateTime, true));
			}
		}

		protected override void DoCalculate () {
			arguments[0].Calculate();
			// A null argument yields a null result without reading any date.
			if (arguments[0].Value.IsDBNull) {
				value.SetToDBNull();
				return;
			}
			switch (part) {
				case Part.Year:
					value.SetLong(arguments[0].Value.GetDateTime(false).Year, false);
					break;
				case Part.Month:
					value.SetLong(arguments[0].Value.GetDateTime(false).Month, false);
					break;
				case Part.Day:
					value.SetLong(arguments[0].Value.GetDateTime(false).Day, false);
					break;
				case Part.WeekDay:
					// Renumbers days so Monday is 1 and Sunday is 7. Sunday (0): (0-7)%7 = 0, plus
					// 7 gives 7. Monday (1): (1-7)%7 = -6, plus 7 gives 1. Saturday (6): -1 + 7
					// gives 6.
					value.SetLong(((int) arguments[0].Value.GetDateTime(false).DayOfWeek - 7) % 7 + 7, false);
					break;
				case Part.WeekDayName:
					// Day names come from the session culture, so the same date can produce
					// different text in different sessions.
					value.SetString(sessionServices.CultureInfo.DateTimeFormat.GetDayName(arguments[0].Value.GetDateTime(false).DayOfWeek), false);
					break;
				case Part.Week:
					// Uses the session culture's calendar, but the week rule is fixed: the first
					// week of the year is the first with at least four days, and weeks start on
					// Monday.
					value.SetLong(sessionServices.CultureInfo.Calendar.GetWeekOfYear(arguments[0].Value.GetDateTime(false), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday), false);
					break;
				case Part.Hour:
					value.SetLong(arguments[0].Value.GetDateTime(false).Hour, false);
					break;
				case Part.Minute:
					value.SetLong(arguments[0].Value.GetDateTime(false).Minute, false);
					break;
				case Part.Second:
					value.SetLong(arguments[0].Value.GetDateTime(false).Second, false);
					break;
				case Part.Millisecond:
					value.SetLong(arguments[0].Value.GetDateTime(false).Millisecond, false);
					break;
			}
		}
		#endregion
		#endregion

		#region Properties

		#region overrides of Expression class
		internal override string SqlText {
			get {
				return "EXTRACT ("+ ExtractName +" FROM "+ arguments[0].SqlText +")";
			}
		}
		#endregion

		/// <summary>
		/// Used both in SqlText and in the error messages thrown by Prepare. UNKNOWN is returned
		/// only for values outside the declared members.
		/// </summary>
		private string ExtractName {
			get {
				switch (part) {
					case Part.Year: return "YEAR"; 
					case Part.Month: return "MONTH";
					case Part.Day: return "DAY";
					case Part.Hour: return "HOUR";
					case Part.Minute: return "MINUTE";
					case Part.Second: return "SECOND";
					case Part.Millisecond: return "MILLISECOND";
					case Part.Week: return "WEEK";
					case Part.WeekDay: return "WEEKDAY";
					case Part.WeekDayName: return "WEEKDAYNAME";
				}
				return "UNKNOWN";
			}
		}
		#endregion

		#region Fields
		private Part part;
		#endregion
	}
	#endregion

	#region NullIfFunction class
	/// <summary>
	/// A NullIf function can be used as a function wherever a function is allowed.
	/// </summary>
	internal class NullIfFunction : Function {
		/// <summary>
		/// No arguments are added here. Both arguments[0] and arguments[1] must be present before
		/// Prepare, which reads both.
		/// </summary>
		internal NullIfFunction () : base(FunctionType.NullIf) {}

		internal NullIfFunction (NullIfFunction source) : base(source) {}

		#region Methods
		#region overrides of Factor class
		internal override Factor Clone () {
			return new NullIfFunction(this);
		}
		#endregion

		#region overrides of Function class
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare(primaryContext, secondaryContext, sessionServices);
			// The two domains are compatible if either converts to the other. Only when neither
			// converts is a forced domain tried: first the second argument to the first's domain,
			// then the reverse. Short-circuiting means a successful conversion check never forces
			// a domain.
			if (!arguments[1].Domain.CanConvertTo(arguments[0].Domain) && !arguments[0].Domain.CanConvertTo(arguments[1].Domain) 
				&& !arguments[1].TryForceDomain(arguments[0].Domain) && !arguments[0].TryForceDomain(arguments[1].Domain))
				throw new TurboDBTypeMismatchException(arguments[0].Domain, arguments[1].Domain, true);
			// The result takes the first argument's domain made nullable, because the equal case
			// must be able to return null.
			value = arguments[0].Domain.GetInvertedDomain(negative).GetNullableDomain(true).CreateDataValue();
		}

		protected override void DoCalculate () {
			base.DoCalculate ();
			// NULLIF(5, 5) compares Equal and gives null. NULLIF(5, 3) gives 5, assigned from the
			// first argument.
			if (arguments[0].Value.CompareTo(arguments[1].Value, CompareOptions.Default) ==  CompareResult.Equal)
				Value.SetToDBNull();
			else
				Value.Assign(arguments[0].Value, false);
		}
		#endregion
		#endregion

		#region Properties
		internal override string SqlText {
			get {
				return "NULLIF("+ arguments[0].SqlText +", "+ arguments[1].SqlText +")";
			}
		}
		#endregion
	}
	#endregion
}
