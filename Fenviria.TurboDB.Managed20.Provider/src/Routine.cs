/*
 * Provides SQL aggregate functions and the metadata used to create them. AggregateInfo describes
 * one aggregate and creates instances of its class by reflection. AggregationFunction defines the
 * protocol: Prepare builds the state, Reset clears it for a new group, Perform computes the
 * arguments and folds one row in, and DoCalculate produces the result. StandardAggregate registers
 * COUNT, MIN, MAX, SUM, AVG and STDDEV in a static list; each entry has a preparation function
 * that checks the argument type and creates the result value. UserClrAggregate forwards the
 * protocol to Init, Accumulate and Terminate methods of a class loaded from an assembly.
 * Max2ndAggregate tracks the second largest value.
 */
using System;

namespace Fenviria.TurboDBManaged {
	#region AggregateInfo class
	/// <summary>
	/// A global class representing a single aggregate.
	/// In an ideal world, this class would simply contain the RoutineImplementation. But unfortunately its
	/// design doesn't allow that.
	/// </summary>
	internal class AggregateInfo : RoutineInfo {
		/// <summary>
		/// The preparation function and result type go to the base class. The class to instantiate
		/// is kept for CreateFunction.
		/// </summary>
		public AggregateInfo(string name, PreparationFunction preparationFunction, Type routineType, TurboDBType resultType, int minArgumentCount, 
			params TurboDBType[] argumentTypes): base(name, null, preparationFunction, resultType, minArgumentCount, argumentTypes) {
			this.routineType = routineType;
		}

		public override bool IsProcedure {
			get { return false; }
		}

		/// <summary>
		/// Aggregates receive null arguments and decide for themselves what to do with them;
		/// StandardAggregate skips nulls except in COUNT(*).
		/// </summary>
		public override bool CalledWithNulls {
			get { return true; }
		}

		public override ScalarFunction CreateFunction() {
			// Activator needs a public parameterless constructor, which each aggregate class here
			// declares. SetFunctionInfo then attaches this info; StandardAggregate derives its
			// aggregate kind from the name at that point.
			ScalarFunction result = (ScalarFunction)Activator.CreateInstance(routineType);
			result.SetFunctionInfo(this);
			return result;
		}
		#region Fields
		Type routineType;
		#endregion
	}
	#endregion

	#region AggregationFunction class
	/// <summary>
	/// Base class of all aggregate functions.
	/// </summary>
	internal abstract class AggregationFunction : ScalarFunction {
		/// <summary>
		/// Parameterless constructor used by AggregateInfo.CreateFunction through Activator.
		/// </summary>
		public AggregationFunction() {}

		public AggregationFunction(AggregateInfo info) : 
			base(info) {}

		public AggregationFunction(AggregationFunction source) : base(source) { }

		#region Methods
		/// <summary>
		/// Clears the accumulated state so a new group can start. It reads fields created in
		/// Prepare, so Prepare must come first.
		/// </summary>
		public abstract void Reset();

		/// <summary>
		/// Computes every argument so the overrides can read each argument's current Value. Each
		/// override calls this before using the arguments.
		/// </summary>
		public virtual void Perform() {
			foreach (Expression argument in arguments) {
				argument.Calculate();
			}
		}
		#endregion
	}
	#endregion

	#region StandardAggregates class
	/// <summary>
	///  This aggregate allows the construction of some statistical functions.
	/// </summary>
	internal class StandardAggregate : AggregationFunction {
		#region Methods
        /// <summary>
        /// Runs once per process and fills the shared routine list between BeginInsert and
        /// EndInsert. Count has a minimum argument count of 0, which allows COUNT(*); the others
        /// require one argument. Result type 0 is passed where the preparation function decides the
        /// real result domain.
        /// </summary>
        static StandardAggregate() {
            functionInfos.BeginInsert();

            functionInfos.AddRoutine(new AggregateInfo("Count", PrepCount, typeof(StandardAggregate), TurboDBType.LargeInt, 0, TurboDBType.Unknown));

            functionInfos.AddRoutine(new AggregateInfo("Min", PrepMinMax, typeof(StandardAggregate),
                0, 1, TurboDBType.Unknown));

            functionInfos.AddRoutine(new AggregateInfo("Max", PrepMinMax, typeof(StandardAggregate),
                0, 1, TurboDBType.Unknown));

            functionInfos.AddRoutine(new AggregateInfo("Sum", PrepSum, typeof(StandardAggregate),
                0, 1, TurboDBType.Unknown));

            functionInfos.AddRoutine(new AggregateInfo("Avg", PrepAvg, typeof(StandardAggregate),
                0, 1, TurboDBType.Unknown));

            functionInfos.AddRoutine(new AggregateInfo("StdDev", PrepStdDev, typeof(StandardAggregate),
                0, 1, TurboDBType.Unknown));

            // Max2 is its own class, so InitAggregationType never has to handle its name. PrepMinMax
            // gives it a first result value, which Max2ndAggregate.Prepare then replaces.
            functionInfos.AddRoutine(new AggregateInfo("Max2", PrepMinMax, typeof(Max2ndAggregate),
                0, 1, TurboDBType.Unknown));

            functionInfos.EndInsert();
        }

		internal static RoutineList Routines {
			get { return functionInfos; }
		}

		public StandardAggregate() {}

		/// <summary>
		/// Maps the registered name to the aggregate kind immediately, so an unknown name fails at
		/// construction.
		/// </summary>
		public StandardAggregate(AggregateInfo info) : base(info) {
			InitAggregationType();
		}

		internal StandardAggregate(StandardAggregate source) : base(source) {
			this.type = source.type;
		}

		internal override Factor Clone () {
			return new StandardAggregate(this);
		}

        /// <summary>
        /// This is the path taken by objects created through AggregateInfo.CreateFunction, which
        /// uses the parameterless constructor and then attaches the info.
        /// </summary>
        internal override void SetFunctionInfo(RoutineInfo info) {
            base.SetFunctionInfo(info);
            InitAggregationType();
        }

		internal override string SqlText {
			get {
				switch (type) {
					case FunctionType.Min:		return "MIN(" + arguments[0].SqlText + ")";
					case FunctionType.Max:		return "MAX(" + arguments[0].SqlText + ")";
					case FunctionType.Sum:		return "SUM(" + arguments[0].SqlText + ")";
					case FunctionType.Avg:		return "AVG(" + arguments[0].SqlText + ")";
					case FunctionType.StdDev:	return "STDDEV(" + arguments[0].SqlText + ")";
					// With no argument the aggregate is rendered as COUNT(*); any kind not set by
					// InitAggregationType renders as ???.
					case FunctionType.Count:	if (arguments.Count == 0) return "COUNT(*)"; else return "COUNT(" + arguments[0].SqlText + ")";
					default:					return "???";
				}
			}
		}

		/// <summary>
		/// Once base.Prepare returns, value has the result domain, and the helper accumulators take
		/// that domain made nullable. value1 holds the running sum, value2 the sum of squares and
		/// value3 the count. incValue is a constant 1 added per counted row. Min, Max and Sum
		/// accumulate directly into value.
		/// </summary>
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare(primaryContext, secondaryContext, sessionServices);
			switch (type) {
				case FunctionType.Avg:
					value1 = (DoubleValue)value.Domain.GetNullableDomain(true).CreateDataValue();
					value3 = (IntegerValue)Domain.Domains.GetDomain(TurboDBType.LargeInt, false).CreateDataValue();
					incValue = (IntegerValue)Domain.Domains.GetDomain(TurboDBType.LargeInt, false).CreateDataValue();
					incValue.SetValue (1, false);
					break;
				case FunctionType.StdDev:
					value1 = (DoubleValue)value.Domain.GetNullableDomain(true).CreateDataValue();
					value2 = (DoubleValue)value.Domain.GetNullableDomain(true).CreateDataValue();
					value3 = (IntegerValue)Domain.Domains.GetDomain(TurboDBType.LargeInt, false).CreateDataValue();
					incValue = (IntegerValue)Domain.Domains.GetDomain(TurboDBType.LargeInt, false).CreateDataValue();
					incValue.SetValue (1, false);
					break;
				case FunctionType.Count:
					incValue = (IntegerValue)Domain.Domains.GetDomain(TurboDBType.LargeInt, false).CreateDataValue();
					incValue.SetValue (1, false);
					break;
				case FunctionType.Min:
				case FunctionType.Max:
				case FunctionType.Sum:
					break;
			}
		}

		internal override void Unprepare () {
			value = null;
			value1 = null;
			value2 = null;
			incValue = null;
			base.Unprepare ();
		}

		/// <summary>
		/// Count starts at 0. Every other kind starts as null, which Perform reads as "nothing seen
		/// yet"; Avg and StdDev also zero their row count.
		/// </summary>
		public override void Reset () {
			switch (type) {
				case FunctionType.Count:
					value.SetValue (0, false);
					break;
				case FunctionType.Avg:
					value1.SetToDBNull();
					value3.SetValue (0, false);
					break;
				case FunctionType.StdDev:
					value1.SetToDBNull();
					value2.SetToDBNull();
					value3.SetValue (0, false);
					break;
				default:
					value.SetToDBNull();
					break;
			}
			if (value3 != null) {
				value3.SetValue (0, false);
			}
		}

		public override void Perform() {
			base.Perform();
			switch (type) {
				case FunctionType.Min:
					// Null arguments are skipped. The first non-null argument is taken as is;
					// later ones replace the stored minimum when it compares Equal or above the
					// new value.
					if (!arguments[0].Value.IsDBNull && (value.IsDBNull || value.CompareTo(arguments[0].Value, CompareOptions.Default) >= CompareResult.Equal)) {
						value.Assign(arguments[0].Value, false);
					}
					break;
				case FunctionType.Max:
					// Mirror of Min: the stored maximum is replaced when it compares Equal or
					// below the new value.
					if (!arguments[0].Value.IsDBNull && (value.IsDBNull || value.CompareTo(arguments[0].Value, CompareOptions.Default) <= CompareResult.Equal)) {
						value.Assign(arguments[0].Value, false);
					}
					break;
				case FunctionType.Sum:
					// The first non-null value is assigned and later ones are added, so a group
					// with only nulls yields null rather than 0.
					if (!arguments[0].Value.IsDBNull) {
						if (value.IsDBNull) {
							value.Assign(arguments[0].Value, false);
						} else {
							value.Add(arguments[0].Value);
						}
					}
					break;
				case FunctionType.Avg:
					if (!arguments[0].Value.IsDBNull) {
						if (value1.IsDBNull) {
							value1.Assign(arguments[0].Value, false);
						} else {
							value1.Add(arguments[0].Value);
						}
						value3.Add(incValue);
					}
					break;
				case FunctionType.StdDev:
					if (!arguments[0].Value.IsDBNull) {
						if (value1.IsDBNull) {
							value1.Assign(arguments[0].Value, false);
						} else {
							value1.Add(arguments[0].Value);
						}
						// The square is taken in double arithmetic and accumulated into value2,
						// the sum of squares.
						double d = arguments[0].Value.GetDouble(false);
						d *= d;
						if (value2.IsDBNull) {
							value2.SetDouble(d, false);
						} else {
							d += value2.GetDouble(false);
							value2.SetDouble(d, false);
						}
						value3.Add(incValue);
					}
					break;
				case FunctionType.Count:
					// COUNT(*) has no argument and counts every row; COUNT(x) counts only rows
					// where x is not null.
					if (arguments.Count <= 0 || !arguments[0].Value.IsDBNull) {
						value.Add(incValue);
					}
					break;
			}
		}

		/// <summary>
		/// Only StdDev and Avg derive a result here. For the other kinds, value already holds the
		/// result after the last Perform.
		/// </summary>
		protected override void DoCalculate() {
			switch (type) {
				case FunctionType.StdDev:
					if (value1.IsDBNull) {
						value.SetToDBNull();
						break;
					}
					// Population standard deviation: sqrt((sumSq - sum²/n) / n). For values 2 and
					// 4: sumSq 20, sum 6, n 2, so 20 - 36/2 = 2, 2/2 = 1, and sqrt gives 1. A
					// group with no non-null values gives null.
					double d = value2.GetDouble(false);
					d -= (value1.GetDouble(false) * value1.GetDouble(false)) / value3.GetLong(false);
					d /= value3.GetLong(false);
					value.SetDouble(Math.Sqrt(d), false);
					break;
				case FunctionType.Avg:
					// Sum divided by count. For values 2, 4 and 9: 15 / 3 = 5.
					value.Assign(value1, false);
					value.DivideBy(value3);
					break;
			}
		}

		/// <summary>
		/// Accepts numeric and date/time arguments. The result has the argument's own domain, made
		/// nullable because an empty group returns null.
		/// </summary>
		private static void PrepMinMax (ArgumentCollection arguments, bool negative, out DataValue result) {
			if (!arguments[0].Value.Domain.IsNumericType && !arguments[0].Value.Domain.IsDateTimeType) 
				throw new TurboDBException("Cannot calculate maximum/minimum over type {0}.", null, arguments[0].Value.Domain.SqlText);
			result = arguments[0].Value.Domain.GetNullableDomain(true).GetInvertedDomain(negative).CreateDataValue();
		}

		private static void PrepSum (ArgumentCollection arguments, bool negative, out DataValue result) {
			if (!arguments[0].Value.Domain.IsNumericType) 
				throw new TurboDBException("Cannot calculate the sum over type {0}.", null, arguments[0].Value.Domain.SqlText);
			// The result uses the sum domain that GetSumDataType gives for the argument's domain,
			// rather than the argument's domain itself.
			result = arguments[0].Value.Domain.GetSumDataType(arguments[0].Value.Domain).GetNullableDomain(true)
				.GetInvertedDomain(negative).CreateDataValue();
		}

		private static void PrepAvg (ArgumentCollection arguments, bool negative, out DataValue result) {
			if (!arguments[0].Value.Domain.IsNumericType) 
				throw new TurboDBException("Cannot calculate the average over type {0}.", null, arguments[0].Value.Domain.SqlText);
			// The result domain is what dividing the sum domain by a LargeInt count produces.
			Domain sumDomain = arguments[0].Value.Domain.GetSumDataType(arguments[0].Value.Domain);
			result = Domain.CreateDivDataType(sumDomain, Domain.Domains.GetDomain(TurboDBType.LargeInt, false)).GetNullableDomain(true)
				.GetInvertedDomain(negative).CreateDataValue();
		}

		/// <summary>
		/// Same result domain as Avg, since the final step also divides by a LargeInt count.
		/// </summary>
		private static void PrepStdDev (ArgumentCollection arguments, bool negative, out DataValue result) {
			if (!arguments[0].Value.Domain.IsNumericType) 
				throw new TurboDBException("Cannot calculate the standard deviation over type {0}.", null, arguments[0].Value.Domain.SqlText);
			Domain sumDomain = arguments[0].Value.Domain.GetSumDataType(arguments[0].Value.Domain);
			result = Domain.CreateDivDataType(sumDomain, Domain.Domains.GetDomain(TurboDBType.LargeInt, false)).GetNullableDomain(true)
				.GetInvertedDomain(negative).CreateDataValue();
		}

		/// <summary>
		/// Non-nullable LargeInt, because a count starts at 0 and never becomes null.
		/// </summary>
		private static void PrepCount (ArgumentCollection arguments, bool negative, out DataValue result) {
			result = Domain.Domains.GetDomain(TurboDBType.LargeInt, false).GetInvertedDomain(negative).CreateDataValue();
		}
		#endregion

		#region Fields
		private DoubleValue value1;
		private DoubleValue value2;
		private IntegerValue value3;
		private IntegerValue incValue;
		#endregion

		/// <summary>
		/// Names are matched exactly as registered. Any other name, including Max2, throws.
		/// </summary>
		private void InitAggregationType() {
			switch (functionInfo.name) {
				case "Count":	type = FunctionType.Count; return;
				case "Min":		type = FunctionType.Min; return;
				case "Max":		type = FunctionType.Max; return;
				case "Sum":		type = FunctionType.Sum; return;
				case "Avg":		type = FunctionType.Avg; return;
				case "StdDev":	type = FunctionType.StdDev; return;
				default: throw new TurboDBException("Unknown standard aggregation function '{0}'.", null, functionInfo.name);
			}
		}
	}
	#endregion

	#region UserClrAggregateInfo class
	/// <summary>
	/// Contains additional information specific for class based user defined aggregates.
	/// </summary>
	internal class UserClrAggregateInfo : AggregateInfo {
		/// <summary>
		/// No preparation function is passed. The full result domain is kept because Prepare
		/// creates the result value from it, not only from its base type.
		/// </summary>
		public UserClrAggregateInfo(string name, System.Reflection.AssemblyName assemblyName, string className, Type type,
			Domain resultDomain, int minArgumentCount, params TurboDBType[] argumentTypes): 
			base(name, null, type, resultDomain.BaseType, minArgumentCount, argumentTypes) {
			this.assemblyName = assemblyName;
			this.className = className;
			this.resultDomain = resultDomain;
		}

		#region Fields
		internal System.Reflection.AssemblyName assemblyName;
		internal string className;
		#endregion
	}
	#endregion

	#region UserClrAggregate
	/// <summary>
	/// An aggregate based on a user defined CLR class.
	/// </summary> 
	internal class UserClrAggregate : AggregationFunction {
		#region Methods
		public UserClrAggregate() {}

		public UserClrAggregate(AggregateInfo info) : base(info) {}

		/// <summary>
		/// The reflection handles are shared with the source. The instance and the argument buffer
		/// are not copied; Prepare creates new ones.
		/// </summary>
		public UserClrAggregate(UserClrAggregate source) : base(source) {
			this.clrClass = source.clrClass;
			this.initMethodInfo = source.initMethodInfo;
			this.accumulateMethodInfo = source.accumulateMethodInfo;
			this.terminateMethodInfo = source.terminateMethodInfo;
		}

		internal override Factor Clone () {
			return new UserClrAggregate(this);
		}

		internal override string SqlText {
			get { return base.SqlText; }
		}

		/// <summary>
		/// Each Prepare loads the assembly, finds the class and looks up Init, Accumulate and
		/// Terminate by name. It throws if any of them is missing. It then creates one instance and
		/// an argument buffer sized to Accumulate's parameters.
		/// </summary>
		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare(primaryContext, secondaryContext, sessionServices);

			// Check if there is a class <className> inside of the assembly <assemblyName>
			System.Reflection.Assembly clrAssembly = System.Reflection.Assembly.Load(ClrInfo.assemblyName);
			clrClass = clrAssembly.GetType(ClrInfo.className);
			if (clrClass == null)
				throw new TurboDBException("Class '{0}' for user-defined aggregate '{1}' not found in assembly '{2}'.", null, ClrInfo.className, functionInfo.name, ClrInfo.assemblyName);

			// Initialize method information
			initMethodInfo = clrClass.GetMethod("Init");
			if (initMethodInfo == null)
				throw new TurboDBException("CLR aggregate class '{0}' does not contain the required Init method.", null, ClrInfo.className);
			// Init must take no parameters because Reset invokes it with no arguments.
			if (initMethodInfo.GetParameters().Length > 0)
				throw new TurboDBException("CLR aggregate class method '{0}.{1}' must have zero parameters but has more.", null, ClrInfo.className, functionInfo.name);

			accumulateMethodInfo = clrClass.GetMethod("Accumulate");
			if (accumulateMethodInfo == null)
				throw new TurboDBException("CLR aggregate class '{0}' does not contain the required Accumulate method.", null, ClrInfo.className);

			terminateMethodInfo = clrClass.GetMethod("Terminate");
			if (terminateMethodInfo == null)
				throw new TurboDBException("CLR aggregate class '{0}' does not contain the required Terminate method.", null, ClrInfo.className);
			if (terminateMethodInfo.ReturnType == null) 
				throw new TurboDBException("CLR aggregate class method '{0}.Terminate' must have a return value but has none.", null, ClrInfo.className);

			// Instantiate the class
			// Note that we simply leave the objects behind without disposing them. This will cause some leakage that will go away 
			// when the database catalog gets reloaded.
			clrObject = Activator.CreateInstance (clrClass);
			// This buffer is reused for every row. The argument count must not exceed Accumulate's
			// parameter count, because Perform writes one slot per argument.
			accumulateArguments = new object[accumulateMethodInfo.GetParameters().Length];
			value = ((UserClrAggregateInfo)functionInfo).resultDomain.CreateDataValue();
		}

        public override void Reset() {
            // Init runs on the same instance, so one object serves every group in turn.
            initMethodInfo.Invoke(clrObject, null);
            value.SetToDBNull();
        }

        public override void Perform() {
			base.Perform();
			for ( int i = 0; i < arguments.Count; ++i) {
				// Each argument is converted to the CLR type matching the base type of the
				// declared parameter at the same position.
				accumulateArguments[i] = functionInfo.ConvertDataValueToObject(
                    arguments[i].Value, functionInfo.parameterInfos[i].Domain.BaseType);
            }
			accumulateMethodInfo.Invoke (clrObject, accumulateArguments);
		}

		protected override void DoCalculate () {
			// The object returned by Terminate is converted back into the result value.
			functionInfo.SetObjectToDataValue(value, terminateMethodInfo.Invoke(clrObject, null));
		}
		#endregion
		#region Properties
		/// <summary>
		/// Valid only when the attached info is a UserClrAggregateInfo; otherwise the cast throws.
		/// </summary>
		private UserClrAggregateInfo ClrInfo {
			get { return (UserClrAggregateInfo)functionInfo; }
		}
		#endregion

		#region Fields
		private Type clrClass;
		private System.Reflection.MethodInfo initMethodInfo;
		private System.Reflection.MethodInfo accumulateMethodInfo;
		private System.Reflection.MethodInfo terminateMethodInfo;
		private object clrObject;
		private object[] accumulateArguments;
		#endregion

	}
	#endregion

	#region Max2ndAggregate class
	/// <summary>
	/// Aggregate returning the second largest value.
	/// </summary>
	internal class Max2ndAggregate : AggregationFunction {
		public Max2ndAggregate() {}

		public Max2ndAggregate(AggregateInfo info) : base(info) {}

		public Max2ndAggregate(Max2ndAggregate source) : base(source) {}

		internal override Factor Clone () {
			return new Max2ndAggregate(this);
		}

		internal override string SqlText {
			get { return "MAX2(" + arguments[0].SqlText + ")"; }
		}

		internal override void Prepare (IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			base.Prepare(primaryContext, secondaryContext, sessionServices);
			// Both trackers use the argument's sum domain, and the result value uses the same
			// domain as max2nd.
			max1st = arguments[0].Domain.GetSumDataType(arguments[0].Domain).CreateDataValue();
			max2nd = arguments[0].Domain.GetSumDataType(arguments[0].Domain).CreateDataValue();
			value = max2nd.Domain.CreateDataValue();
		}

		/// <summary>
		/// value itself is not reset; DoCalculate overwrites it from max2nd.
		/// </summary>
		public override void Reset() {
			max1st.SetToDBNull();
			max2nd.SetToDBNull();
		}

		public override void Perform() {
			base.Perform();
			// Trace for 5, 3, 7: max1st becomes 5; 3 is not greater, so max2nd becomes 3; 7 is
			// greater, so max2nd becomes 5 and max1st becomes 7. Equal values count twice: 7, 7
			// gives max2nd 7.
			if (max1st.IsDBNull || arguments[0].Value.CompareTo(max1st, CompareOptions.Default) == CompareResult.Greater) {
				if (!max1st.IsDBNull) max2nd.Assign(max1st, false);
				max1st.Assign(arguments[0].Value, false);
			} else 
    			if (max2nd.IsDBNull || arguments[0].Value.CompareTo(max2nd, CompareOptions.Default) == CompareResult.Greater) {
					max2nd.Assign(arguments[0].Value, false);
				}
		}

		protected override void DoCalculate () {
			// With fewer than two rows, max2nd is still null, so the result is null.
			value.Assign(max2nd, false);
		}

		internal override void Unprepare () {
			max2nd = null;
			max1st = null;
			base.Unprepare ();
		}
		#region Fields
		private FieldBase		max1st;
		private FieldBase		max2nd;
		#endregion
	}
	#endregion
}
