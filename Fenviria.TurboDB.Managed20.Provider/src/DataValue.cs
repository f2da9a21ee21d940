/*
 * Holds single typed values in memory (strings, integers, doubles, timestamps, GUIDs and blobs)
 * and moves them between one another through the shared FieldBase contract. Writes enter through
 * SetValue or Assign, which dispatch on the runtime or domain type to a typed setter. The base
 * setters hand the value to the Domain's Cast or Convert routines, while each DataValue subclass
 * overrides the setter for its own type and stores the value directly. Each DataValue tracks an
 * Empty, Null or Set state, and its base getters throw unless a subclass overrides them for its
 * stored type. Clone gives copies, and the arithmetic hooks either change a value in place or
 * write into a separate result.
 */
using System;
using System.Text;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	#region FieldBase

	/// <summary>
	/// Common contract for anything holding one typed value, whether a DataValue or a table Field;
	/// in the base setters the cast flag chooses the Domain's Cast routines over its Convert
	/// routines.
	/// </summary>
	internal abstract class FieldBase {
		protected FieldBase() { }

		public abstract Domain Domain { get; }
		public abstract object Value { get; set; }
	
		public abstract bool IsDBNull { get; }
		public abstract long GetLong(bool cast);
		public abstract string GetString(bool cast);
		public abstract double GetDouble(bool cast);
		public abstract DateTime GetDateTime(bool cast);
		public abstract Guid GetGuid(bool cast);
		public abstract Blob GetBits(bool cast);

		public abstract void AssignTo(FieldBase value, bool cast);

		public abstract void SetToDBNull();
		/// <summary>
		/// Dispatches a boxed CLR value to the matching typed setter: DBNull clears to null, bool
		/// becomes 1 or 0 through SetLong, every integral type is widened with Convert.ToInt64
		/// (which throws for a ulong above long.MaxValue), and a char becomes a one-character
		/// string.
		/// </summary>
		public void SetValue(object value, bool cast) {
			if (Convert.IsDBNull(value)) {
				SetToDBNull();
			} else if (value is bool) {
				SetLong(((bool)value) ? 1 : 0, cast);
			} else if ((value is byte) || (value is sbyte) || (value is short) || (value is ushort) || (value is int) || (value is uint) || (value is long) || (value is ulong)) {
				SetLong(Convert.ToInt64(value), cast);
			} else if (value is char) {
				SetString(new string((char)value, 1), cast);
			} else if (value is string) {
				SetString((string)value, cast);
			} else if (value is double) {
				SetDouble((double)value, cast);
			} else if (value is DateTime) {
				SetDateTime((DateTime)value, cast);
			} else if (value is Guid) {
				SetGuid((Guid)value, cast);
			} else if (value is Blob) {
				SetBits((Blob)value, cast);
			} else {
				// Any other runtime type ends here, including float and decimal, since only double
				// is listed among floating types.
				throw new TurboDBException("Unexpected value type {0} in Field.SetValue", null, value.GetType().Name);
			}
		}
		/// <summary>
		/// The base setters store nothing themselves: they pass the value and this instance to the
		/// Domain, using its Cast routine when cast is set and its Convert routine otherwise.
		/// Subclasses override the setter for their own stored type.
		/// </summary>
		public virtual void SetLong(long value, bool cast) {
			if (cast) Domain.CastFromLong(value, this);
			else Domain.ConvertFromLong(value, this);
		}
		public virtual void SetString(string value, bool cast) {
			if (cast) Domain.CastFromString(value, this);
			else Domain.ConvertFromString(value, this);
		}
		public virtual void SetDouble(double value, bool cast) {
			if (cast) Domain.CastFromDouble(value, this);
			else Domain.ConvertFromDouble(value, this);
		}
		public virtual void SetDateTime(DateTime value, bool cast) {
			if (cast) Domain.CastFromDateTime(value, this);
			else Domain.ConvertFromDateTime(value, this);
		}
		public virtual void SetGuid(Guid value, bool cast) {
			if (cast) Domain.CastFromGuid(value, this);
			else Domain.ConvertFromGuid(value, this);
		}
		/// <summary>
		/// There is no Domain routine for bits, so unless a subclass overrides SetBits, every call
		/// throws: a cast error when cast is set, otherwise a convert error, with the Blob domain
		/// as source and this domain as target.
		/// </summary>
		public virtual void SetBits(Blob value, bool cast) {
			if (cast) throw Domain.CreateCastError(value, Domain.Domains.GetDomain(TurboDBType.Blob, true), Domain);
			else throw Domain.CreateConvertError(value, Domain.Domains.GetDomain(TurboDBType.Blob, true), Domain);
		}
		/// <summary>
		/// Reads the source through the getter of its own kind with cast off, so only the write
		/// into this value uses the caller's cast flag. The tests run in order: integer types and
		/// link domains go through long, text domains through string, bit domains through Blob, and
		/// a domain matching none raises a type mismatch.
		/// </summary>
		public virtual void Assign(FieldBase sourceValue, bool cast) {
			if (sourceValue.IsDBNull) SetToDBNull();
			else if (sourceValue.Domain.IsIntegerType) SetLong(sourceValue.GetLong(false), cast);
			else if (sourceValue.Domain is LinkDomain) SetLong(sourceValue.GetLong(false), cast);
			else if (sourceValue.Domain.IsStringType) SetString(sourceValue.GetString(false), cast);
			else if (sourceValue.Domain.IsDoubleType) SetDouble(sourceValue.GetDouble(false), cast);
			else if (sourceValue.Domain.IsDateTimeType) SetDateTime(sourceValue.GetDateTime(false), cast);
			else if (sourceValue.Domain.IsGuidType) SetGuid(sourceValue.GetGuid(false), cast);
			else if (sourceValue.Domain.IsTextDomain) SetString(sourceValue.GetString(false), cast);
			else if (sourceValue.Domain.IsBitDomain) SetBits(sourceValue.GetBits(false), cast);
			else throw new TurboDBTypeMismatchException(Domain, sourceValue.Domain);
		}
		public void SetToMinimum() {
			Domain.SetMinimumValue(this);
		}
		public void SetToMaximum() {
			Domain.SetMaximumValue(this);
		}

		public virtual bool IsReadOnly { get { return false; } }

		public abstract CompareResult CompareTo(FieldBase value, CompareOptions options);
		/// <summary>
		/// Lets the value whose domain the other can be converted to run the comparison. If v2
		/// converts to v1's domain, v1 compares directly; otherwise v2 compares against v1 and the
		/// answer is mirrored, so Less and Greater swap while Equal and Undefined pass through.
		/// Example: if a string v2 cannot convert to v1's integer domain, v2.CompareTo(v1) runs,
		/// and a Less there is returned as Greater.
		/// </summary>
		public static CompareResult Compare(FieldBase v1, FieldBase v2, CompareOptions options) {
			if (v2.Domain.CanConvertTo(v1.Domain)) {
				return v1.CompareTo(v2, options);
			} else {
				CompareResult result = v2.CompareTo(v1, options);
				switch (result) {
					case CompareResult.Less: return CompareResult.Greater;
					case CompareResult.Greater: return CompareResult.Less;
					case CompareResult.Equal: return CompareResult.Equal;
					case CompareResult.Undefined: return CompareResult.Undefined;
				}
				// Reached only for a result outside the four listed members.
				return CompareResult.Undefined;
			}
		}
	}

	#endregion


	#region DataValue

	/// <summary>
	/// The Domain is fixed at construction. The state starts Empty, becomes Set through a
	/// subclass's typed setter, and becomes Null only through SetToDBNull. Each getter here throws,
	/// with a plain error when empty or null and otherwise a conversion error from this domain to
	/// the requested one, so a subclass overrides only the getters its stored type can answer.
	/// </summary>
	internal abstract class DataValue : FieldBase {

		internal abstract DataValue Clone();

		public override Domain Domain { get { return dataType; } }
		public override bool IsDBNull { get { return state == ValueState.Null; } }

		public override long GetLong(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			else throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.Integer, true));
		}

		public override string GetString(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			else throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.WideString, true));
		}

		public override double GetDouble(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.Float, true));
		}

		public override DateTime GetDateTime(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			else throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.DateTime, true));
		}

		public override Guid GetGuid(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			else throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.Guid, true));
		}

		public override Blob GetBits(bool cast) {
			if ((IsEmpty) || (IsDBNull)) throw new TurboDBException("Value is empty or null.");
			else throw Domain.CreateConvertError(Value, Domain, Domain.Domains.GetDomain(TurboDBType.Blob, true));
		}


		/// <summary>
		/// For a non-nullable domain this throws and leaves the state as it was; when it succeeds,
		/// the subclass's stored field keeps its old content and only the state marks the null.
		/// </summary>
		public override void SetToDBNull() {
			if (!Domain.Nullable) {
				throw new TurboDBException("NULL is not allowed for this field");
			}
			state = ValueState.Null;
		}

		internal DataValue(Domain dataType) {
			this.dataType = dataType;
			this.state = ValueState.Empty;
		}

		/// <summary>
		/// Copies the domain and state only; each subclass copy constructor copies its own value
		/// field, and Clone is built on these.
		/// </summary>
		internal DataValue(DataValue source) {
			this.dataType = source.dataType;
			state = source.state;
		}

		/// <summary>
		/// The domain renders the text from Value, which is DBNull.Value when the state is Null.
		/// </summary>
		internal string SqlText { get { return dataType.GetValueSqlText(Value); } }

		public bool IsEmpty { get { return state == ValueState.Empty; } }
		/// <summary>
		/// Resets only the state; the stored field keeps its content, and every AssignTo override
		/// refuses the value afterwards.
		/// </summary>
		public void SetEmpty() { state = ValueState.Empty; }

		/// <summary>
		/// Add, MultiplyBy and DivideBy change this value in place and do nothing unless
		/// overridden; Subtract instead writes into a separate result and throws unless overridden.
		/// </summary>
		internal virtual void Add(DataValue dataValue) {
		}

		internal virtual void Subtract(DataValue dataValue, DataValue result) {
			throw new TurboDBException("Cannot subtract '{0}' from '{1}'.", null, dataValue.Domain.SqlText, this.Domain.SqlText);
		}

		internal virtual void MultiplyBy(DataValue dataValue) {
		}

		internal virtual void DivideBy(DataValue dataValue) {
		}


		protected Domain dataType;
		protected ValueState state;
	}

	#endregion


	#region String

	/// <summary>
	/// Text value kept within its StringDomain's MaxLength on every write and on concatenation, so
	/// its domain must be a StringDomain; it also serves comparisons as an IStringIterator through
	/// Length and the indexer.
	/// </summary>
	internal class StringValue : DataValue, IStringIterator {

		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}


		/// <summary>
		/// Returns the stored text without checking state, so an Empty value yields the empty
		/// string set by the constructor.
		/// </summary>
		public override string GetString(bool cast) {
			return this.value;
		}

		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetString(value, cast);
		}
		
		/// <summary>
		/// Stores directly instead of going through the domain and ignores the cast flag. Example:
		/// with MaxLength 5, "abcdefgh" is stored as "abcde".
		/// </summary>
		public override void SetString(string value, bool cast) {
			this.value = value;
			if (value.Length > ((StringDomain)Domain).MaxLength)
				this.value = value.Substring(0, ((StringDomain)Domain).MaxLength);
			state = ValueState.Set;
		}


		/// <summary>
		/// Reads the source as a string using the caller's cast flag and stores it without cast, so
		/// here any conversion happens on the source side, unlike the base Assign.
		/// </summary>
		public override void Assign(FieldBase sourceValue, bool cast) {
			if (sourceValue.IsDBNull) SetToDBNull(); else SetString(sourceValue.GetString(cast), false);
		}


		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			// A null on either side makes the comparison Undefined, never Less or Greater.
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				int compRes;
				// Case-sensitive unless options include CaseInsensitive. Another StringValue is
				// compared through its iterator; any other value is first read with
				// GetString(false), which throws for a value that cannot give text without cast.
				if (otherValue is StringValue) compRes = ((IStringIterator)this).TdbCompareStrings(((IStringIterator)otherValue), (options & CompareOptions.CaseInsensitive) != CompareOptions.CaseInsensitive);
				else compRes = ((IStringIterator)this).TdbCompareStrings(otherValue.GetString(false), (options & CompareOptions.CaseInsensitive) != CompareOptions.CaseInsensitive);
				if (compRes == 0) result = CompareResult.Equal;
				else if (compRes < 0) result = CompareResult.Less;
				else result = CompareResult.Greater;
			}
			return result;
		}

		#region Iterator

		public int Length { get { return value.Length; } }

		public char this[int index] { get { return value[index]; } }

		#endregion

		#endregion


		#region Internal

		/// <summary>
		/// Starts with an empty string in the Empty state, so Length and the indexer work before
		/// any write.
		/// </summary>
		internal StringValue(Domain dataType) : base(dataType) { this.value = ""; }
		internal StringValue(StringValue source) : base(source) { this.value = source.value; }

		internal override DataValue Clone() { return new StringValue(this); }


		/// <summary>
		/// Concatenates and truncates to MaxLength, e.g. with MaxLength 4, "ab" plus "xyz" gives
		/// "abxy"; a null value here is left unchanged.
		/// </summary>
		internal override void Add(DataValue dataValue) {
			if (!IsDBNull) {
				this.value += ((StringValue)dataValue).value;
				if (value.Length > ((StringDomain)this.Domain).MaxLength)
					value = value.Substring(0, ((StringDomain)this.Domain).MaxLength);
			}
		}

		#endregion

		#region Implementation

		private string value;

		#endregion
	}

	#endregion


	#region Numeric

	/// <summary>
	/// Shared base of IntegerValue and DoubleValue, which lets timestamp arithmetic accept either
	/// as an offset read through GetDouble.
	/// </summary>
	internal abstract class NumericValue : DataValue {

		internal NumericValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal NumericValue(NumericValue source) : base(source) { }

	}

	#endregion


	#region Integer

	/// <summary>
	/// Integer-family value held as a long; writes are bounded by the domain's minimum and maximum,
	/// and a Boolean base type is reduced to 0 or 1.
	/// </summary>
	internal class IntegerValue : NumericValue {

		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}


		/// <summary>
		/// Returns the field without checking state, so an Empty value gives 0.
		/// </summary>
		public override long GetLong(bool cast) {
			return value;
		}
		/// <summary>
		/// Writes as long with cast off whatever the caller passes, leaving any conversion to the
		/// target's setter or domain.
		/// </summary>
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			else if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetLong(value, false);
		}
		/// <summary>
		/// An empty or null value falls to the base, which throws; otherwise the domain formats the
		/// long, with no target StringDomain given.
		/// </summary>
		public override string GetString(bool cast) {
			if (IsEmpty || IsDBNull)
				return base.GetString(cast);
			else
				return dataType.ConvertToString(value, null as StringDomain, cast);
		}
		public override double GetDouble(bool cast) {
			return value;
		}

		/// <summary>
		/// Boolean domains accept any long and map nonzero to 1. Other domains check the value
		/// against MinimumValue and MaximumValue read as long, and on overflow they throw without
		/// changing the value or state, e.g. a domain whose maximum is 32767 rejects 40000.
		/// </summary>
		public override void SetLong(long value, bool cast) {
			if (dataType.BaseType == TurboDBType.Boolean) this.value = (value == 0) ? 0 : 1;
			else {
				if ((value < (long)dataType.MinimumValue) || (value > (long)dataType.MaximumValue))
					throw new TurboDBException("Value {0} overflows data type {1}.", null, value, dataType.SqlText);
				this.value = value;
			}
			state = ValueState.Set;
		}


		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				// The other side is read with GetLong without cast, so its own getter decides; a
				// DoubleValue, for one, inherits the base GetLong and throws.
				long otherLong = otherValue.GetLong(false);
				if (value == otherLong) result = CompareResult.Equal;
				else if (value < otherLong) result = CompareResult.Less;
				else result = CompareResult.Greater;
			}
			return result;
		}

		#endregion


		#region Internal

		internal IntegerValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal IntegerValue(IntegerValue source) : base(source) {
			value = source.value;
		}

		internal override DataValue Clone() {
			return new IntegerValue(this);
		}


		/// <summary>
		/// A null on either side makes this value null, which itself throws for a non-nullable
		/// domain; the sum is written to the field directly and so skips the bound check in
		/// SetLong.
		/// </summary>
		internal override void Add(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value += dataValue.GetLong(false);
		}

		/// <summary>
		/// The right operand picks the result type: integer minus integer goes through
		/// result.SetLong, integer minus double through result.SetDouble, and anything else goes to
		/// the base, which throws. Example: 7 minus 2.5 calls result.SetDouble(4.5).
		/// </summary>
		internal override void Subtract(DataValue dataValue, DataValue result) {
			if ((IsDBNull) || (dataValue.IsDBNull)) result.SetToDBNull();
			else if (dataValue is IntegerValue) result.SetLong(value - dataValue.GetLong(false), false);
			else if (dataValue is DoubleValue) result.SetDouble(value - dataValue.GetDouble(false), false);
			else base.Subtract(dataValue, result);
		}

		internal override void MultiplyBy(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value *= ((IntegerValue)dataValue).value;
		}

		/// <summary>
		/// Long division truncates toward zero: 7 / 2 gives 3 and -7 / 2 gives -3.
		/// </summary>
		internal override void DivideBy(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value /= ((IntegerValue)dataValue).value;
		}

		#endregion

		#region Implementation

		private long value;

		#endregion
	}

	#endregion


	#region Float

	/// <summary>
	/// Floating value held as a double; writes are stored as given, with no domain bound check.
	/// </summary>
	internal class DoubleValue : NumericValue {
		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}

		/// <summary>
		/// Only a cast read yields text, formatted by the domain for the default WideString domain;
		/// a plain read throws through the base.
		/// </summary>
		public override string GetString(bool cast) {
			if (cast)
				return dataType.CastToString(value, Domain.Domains.GetDomain(TurboDBType.WideString, false) as StringDomain);
			else
				return base.GetString(cast);
		}

		public override double GetDouble(bool cast) {
			return this.value;
		}
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			else if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetDouble(value, cast);
		}

		public override void SetDouble(double value, bool cast) {
			this.value = value;
			state = ValueState.Set;
		}

		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				// double.CompareTo orders NaN below every other number and treats it as equal to
				// NaN.
				int compRes = value.CompareTo(otherValue.GetDouble(false));
				if (compRes == 0) result = CompareResult.Equal;
				else if (compRes < 0) result = CompareResult.Less;
				else result = CompareResult.Greater;
			}
			return result;
		}


		#endregion


		#region Internal

		internal DoubleValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal DoubleValue(DoubleValue source) : base(source) {
			value = source.value;
		}

		internal override DataValue Clone() { return new DoubleValue(this); }


		/// <summary>
		/// Reads the operand with GetDouble, so an IntegerValue operand is widened.
		/// </summary>
		internal override void Add(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value += dataValue.GetDouble(false);
		}

		/// <summary>
		/// The result is always written as a double, whatever numeric type the right operand has.
		/// </summary>
		internal override void Subtract(DataValue dataValue, DataValue result) {
			if ((IsDBNull) || (dataValue.IsDBNull)) result.SetToDBNull();
			else result.SetDouble(value - dataValue.GetDouble(false), false);
		}

		internal override void MultiplyBy(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value *= dataValue.GetDouble(false);
		}

		/// <summary>
		/// Double division by zero gives infinity or NaN instead of throwing.
		/// </summary>
		internal override void DivideBy(DataValue dataValue) {
			if ((IsDBNull) || (dataValue.IsDBNull)) SetToDBNull();
			else value /= dataValue.GetDouble(false);
		}

		#endregion

		#region Implementation

		private double value;

		#endregion
	}

	#endregion


	#region Date & Time

	/// <summary>
	/// Date, time or date-time value held as a DateTime. The domain's BaseType decides how
	/// comparison and arithmetic read it: Time uses only the time of day with minutes as its
	/// arithmetic unit, while Date and DateTime use days.
	/// </summary>
	internal class TimeStampValue : DataValue {

		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}

		public override string GetString(bool cast) {
			if (cast) {
				return dataType.CastToString(this.value, Domain.Domains.GetDomain(TurboDBType.WideString, false) as StringDomain);
			} else {
				return base.GetString(false);
			}
		}

		public override DateTime GetDateTime(bool cast) {
			return this.value;
		}
		/// <summary>
		/// Writes with cast off whatever the caller passes.
		/// </summary>
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			else if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetDateTime(value, false);
		}

		public override void SetDateTime(DateTime value, bool cast) {
			this.value = value;
			state = ValueState.Set;
		}

		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				int compRes;
                // A Time domain compares only TimeOfDay and needs the other side to be a
                // TimeStampValue; other domains pass the other's boxed Value to
                // DateTime.CompareTo(object), which throws ArgumentException when that is not a
                // DateTime.
                if (dataType.BaseType == TurboDBType.Time) compRes = this.value.TimeOfDay.CompareTo(((TimeStampValue)otherValue).value.TimeOfDay);
                else compRes = this.value.CompareTo(otherValue.Value);
				if (compRes == 0) result = CompareResult.Equal;
				else if (compRes < 0) result = CompareResult.Less;
				else result = CompareResult.Greater;
			}
			return result;
		}

		#endregion


		#region Internal

		internal TimeStampValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal TimeStampValue(TimeStampValue source) : base(source) {
			value = source.value;
		}

		internal override DataValue Clone() { return new TimeStampValue(this); }


		/// <summary>
		/// Adds a number as an offset, fractional part included: minutes for Time and days for Date
		/// and DateTime. Example: 10:00 plus 90 on a Time domain gives 11:30, and 2.5 on a DateTime
		/// adds two days and twelve hours. A null value here stays null, and a non-numeric operand
		/// throws.
		/// </summary>
		internal override void Add(DataValue dataValue) {
			if (!IsDBNull) {
				if (!(dataValue is NumericValue))
					throw new TurboDBCalculationException("Cannot add this", null);
				switch (dataType.BaseType) {
					case TurboDBType.Integer: break;
					case TurboDBType.Time:
						value = value.AddMinutes(((NumericValue)dataValue).GetDouble(false));
						break;
					case TurboDBType.Date:
					case TurboDBType.DateTime:
						// AddDays throws when the result leaves DateTime's range; the error is
						// rethrown as a TurboDBException.
						try {
							value = value.AddDays(((NumericValue)dataValue).GetDouble(false));
						} catch (Exception) {
							throw new TurboDBException("Date time overflow");
						}
						break;
				}
			}
		}

		/// <summary>
		/// Has two forms: a timestamp minus a number writes the shifted timestamp into result, and
		/// a timestamp minus a timestamp writes the difference into result as a number. Any other
		/// right operand throws.
		/// </summary>
		internal override void Subtract(DataValue dataValue, DataValue result) {
			if (dataValue is NumericValue) {
				if (IsDBNull || dataValue.IsDBNull) result.SetToDBNull();
				else {
					switch (dataType.BaseType) {
						case TurboDBType.Integer: break;
						case TurboDBType.Time:
							// The offset is negated and reduced to less than one day (1440
							// minutes) while keeping its sign, so subtracting 1500 minutes gives d
							// = -1500 - (-1 * 1440) = -60.
							double d = -((NumericValue)dataValue).GetDouble(false);
							d = d - (((long)(d / 1440.0)) * 1440);
							// Ten days are added before a shift of under one day, so the result
							// cannot fall below DateTime's range even for a value on its first
							// day; year, month and day are then reset to 1. Example: 00:30 minus
							// 60 gives 23:30, wrapping past midnight.
							DateTime tmpdt = value.AddDays(10);
							DateTime dt = tmpdt.AddMinutes(d);
							result.SetValue(dt.AddYears(1 - dt.Year).AddMonths(1 - dt.Month).AddDays(1 - dt.Day), cast: false);
							break;
						case TurboDBType.Date:
						case TurboDBType.DateTime:
							try {
								result.SetValue(value.AddDays(-((NumericValue)dataValue).GetDouble(false)), cast: false);
							} catch (Exception) {
								throw new TurboDBException("Date time overflow");
							}
							break;
					}
				}
			} else if (dataValue is TimeStampValue) {
				switch (dataType.BaseType) {
					case TurboDBType.Integer: break;
					case TurboDBType.Time:
						// Only a Time value can be subtracted from a Time value, and the type
						// check comes before the null check; the difference is in minutes, e.g.
						// 11:30 minus 10:00 gives 90.
						if (dataValue.Domain.BaseType != TurboDBType.Time) throw new TurboDBException(string.Format("Incompatible types {0} and {1}", dataValue.Domain.SqlText, dataType.SqlText));
						if (IsDBNull || dataValue.IsDBNull) result.SetToDBNull();
						else result.SetValue((value - dataValue.GetDateTime(cast: false)).TotalMinutes, cast: false);
						break;
					case TurboDBType.Date:
					case TurboDBType.DateTime:
						if ((dataValue.Domain.BaseType != TurboDBType.Date) && (dataValue.Domain.BaseType != TurboDBType.DateTime)) throw new TurboDBException(string.Format("Incompatible types {0} and {1}", dataValue.Domain.SqlText, dataType.SqlText));
						if (IsDBNull || dataValue.IsDBNull) result.SetToDBNull();
						else {
							// Date minus Date gives whole days as a long truncated toward zero;
							// any pair involving DateTime gives fractional days as a double, e.g.
							// a 36-hour span gives 1.5.
							if ((dataType.BaseType == TurboDBType.Date) && (dataValue.Domain.BaseType == TurboDBType.Date)) {
								result.SetValue((long)(value - dataValue.GetDateTime(cast: false)).TotalDays, cast: false);
							} else {
								result.SetValue((value - dataValue.GetDateTime(cast: false)).TotalDays, cast: false);
							}
						}
						break;
				}
			} else {
				throw new TurboDBException(string.Format("Incompatible types {0} and {1}", dataValue.Domain.SqlText, dataType.SqlText));
			}
		}

		#endregion

		#region Implementation

		private DateTime value;

		#endregion
	}

	#endregion


	#region GUID

	/// <summary>
	/// GUID value held as a Guid; no arithmetic applies, so Add is overridden to do nothing.
	/// </summary>
	internal class GuidValue : DataValue {
		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}

		/// <summary>
		/// A cast read formats the boxed Guid with ToString; a plain read throws through the base.
		/// </summary>
		public override string GetString(bool cast) {
			if (cast)
				return Value.ToString();
			else
				return base.GetString(false);
		}
	
		public override Guid GetGuid(bool cast) {
			return this.value;
		}
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			else if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetGuid(value, cast);
		}

		public override void SetGuid(Guid value, bool cast) {
			this.value = value;
			state = ValueState.Set;
		}

		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				// Guid.CompareTo(object) throws ArgumentException when the other's Value is not a
				// Guid.
				int compRes = this.value.CompareTo(otherValue.Value);
				if (compRes == 0) result = CompareResult.Equal;
				else if (compRes < 0) result = CompareResult.Less;
				else result = CompareResult.Greater;
			}
			return result;
		}

		#endregion


		#region Internal

		internal GuidValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal GuidValue(GuidValue source) : base(source) {
			value = source.value;
		}

		internal override DataValue Clone() { return new GuidValue(this); }


		internal override void Add(DataValue dataValue) { }

		#endregion

		#region Implementation

		private Guid value;

		#endregion
	}

	#endregion

	#region Bits

	/// <summary>
	/// Binary value held as a Blob reference: SetBits keeps the reference given, GetBits returns
	/// it, and Clone shares it with its source.
	/// </summary>
	internal class BitValue : DataValue {
		#region Public

		public override object Value {
			get { return IsDBNull ? (object)System.DBNull.Value : this.value; }
			set { this.SetValue(value, false); }
		}

		public override Blob GetBits(bool cast) {
			return this.value;
		}
		public override void AssignTo(FieldBase targetValue, bool cast) {
			if (IsEmpty) throw new TurboDBException("IValue cannot assign empty value to target");
			else if (IsDBNull) targetValue.SetToDBNull(); else targetValue.SetBits(value, cast);
		}

		public override void SetBits(Blob value, bool cast) {
			this.value = value;
			state = ValueState.Set;
		}

		public override CompareResult CompareTo(FieldBase otherValue, CompareOptions options) {
			CompareResult result;
			if ((IsDBNull) || (otherValue.IsDBNull)) result = CompareResult.Undefined;
			else {
				// The other side must be a BitValue; the ordering comes from Blob.CompareTo.
				int compResult = this.value.CompareTo(((BitValue)otherValue).Value as Blob);
				if (compResult < 0) result = CompareResult.Less;
				else if (compResult > 0) result = CompareResult.Greater;
				else result = CompareResult.Equal;
			}
			return result;
		}

		#endregion


		#region Internal

		internal BitValue(Domain dataType) : base(dataType) { this.state = ValueState.Empty; }
		internal BitValue(BitValue source) : base(source) {
			value = source.value;
		}

		internal override DataValue Clone() { return new BitValue(this); }

		#endregion

		#region Implementation

		private Blob value;
		#endregion
	}

	#endregion
}
