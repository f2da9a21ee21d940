using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Fenviria.TurboDBManaged {
	#region ArgumentCollection

	/// <summary>
	/// The copy constructor clones each expression, so the copy shares no argument objects with the
	/// source.
	/// </summary>
	internal class ArgumentCollection : Collection<Expression> {
		internal ArgumentCollection() {
		}

		internal ArgumentCollection(ArgumentCollection source) {
			foreach (Expression expression in source) {
				base.Add(expression.Clone());
			}
		}
	} // ArgumentCollection
	#endregion




	#region Function

	// Functions are implemented quite similar to the way the Functions containes all type independent logic for the calculation of expressions.
	// For implementing a new function, we should subclass a FunctionInfo for the SQL function handling with ScalarFunctions and create better hints in the expressions
	// about there associated descriptors.

	internal abstract class Function : Factor {
		// type of function
		protected FunctionType type;
		// list with arguments
		protected ArgumentCollection arguments;
		protected ISessionServices sessionServices;

		internal Function(FunctionType type) {
			this.type = type;
			arguments = new ArgumentCollection();
		}

		/// <summary>
		/// Arguments are cloned through ArgumentCollection, so a copied function can be prepared on
		/// its own.
		/// </summary>
		internal Function(Function source)
			: base(source) {
			type = source.type;
			arguments = new ArgumentCollection(source.arguments);
		}

		internal override string SqlText { get { return null; } }

		internal override bool IsConstant { get { return false; } }

		internal void AddArgument(Expression argument) {
			arguments.Add(argument);
		}

		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			this.sessionServices = sessionServices;
			foreach (Expression argument in arguments) {
				argument.Prepare(primaryContext, secondaryContext, sessionServices);
			}
		}

		internal override void Unprepare() {
			foreach (Expression argument in arguments) {
				argument.Unprepare();
			}
			this.sessionServices = null;
			this.value = null;
		}

		/// <summary>
		/// A function counts as prepared once it holds a result value. Unprepare clears that value
		/// again.
		/// </summary>
		internal override Boolean IsPrepared() {
			return this.value != null;
		}

		/// <summary>
		/// The arguments are only visited when the visitor accepts this node, and the results of
		/// the argument traversals are ignored.
		/// </summary>
		internal override bool Traverse(IExpressionVisitor visitor) {
			bool result = base.Traverse(visitor);
			if (result) {
				foreach (Expression argument in this.arguments) {
					argument.Traverse(visitor);
				}
			}
			return result;
		}

		/// <summary>
		/// The arguments are calculated first, so subclasses can read their values afterwards.
		/// </summary>
		protected override void DoCalculate() {
			foreach (Expression argument in arguments)
				argument.Calculate();
		}


		protected double GetArgDoubleData(int index) {
			return ((NumericValue)arguments[index].Value).GetDouble(false);
		}


		protected int GetArgIntegerData(int index) {
			// The argument must hold a boxed Int64. The cast to int keeps only the low 32 bits.
			return ((int)(Int64)(arguments[index].Value.Value));
		}


		protected string GetArgStringData(int index) {
			return (string)arguments[index].Value.Value;
		}

	} // Function
	#endregion




	#region RoutineInfo and SQL functions
	#region ParameterInfo

	internal class ParameterInfo {
		#region Enum ParameterKind

		/// <summary>
		/// enum to distinguish between in- / out- and in/out-parameters for java functions.
		/// The values have to be consistent with the deklaration! (0-2!!)
		/// </summary>
		public enum ParameterDirection {
			/// <summary>Parameter is readable inside the procedure /function. </summary>
			In = 0,
			/// <summary>Parameter can be read inside the procedure /function and proceeded to another function dircetly.</summary>
			InOut = 1,
			/// <summary>Parameter is writable to be proceeded outside of the function.</summary>
			Out = 2,
		};

		#endregion


		public ParameterInfo(string name, ParameterDirection direction, Domain domain) {
			this.name = name;
			this.direction = direction;
			this.domain = domain;
		}


		/// <summary>
		/// These parameters are always input parameters with a domain built from the base type.
		/// </summary>
		public ParameterInfo(string name, TurboDBType baseType, bool nullable) {
			this.name = name;
			this.direction = ParameterDirection.In;
			this.domain = Domain.Domains.GetDomain(baseType, nullable);
		}


		public string Name { get { return name; } }


		public ParameterDirection Directory { get { return direction; } }


		public Domain Domain { get { return domain; } }


		private string name;
		private ParameterDirection direction;
		private Domain domain;
	}
	#endregion




	#region RoutineInfo

	/// <summary>
	/// Routines are compared by name alone, ignoring case, so overloads with the same name cannot
	/// both be listed.
	/// </summary>
	internal class RoutineInfo : IComparable, IComparer {

		/// <summary>
		/// A result type of Unknown leaves resultDomain null, which makes the routine a procedure.
		/// </summary>
		internal RoutineInfo(string name, CalculationFunction calculationFunction, PreparationFunction preparationFunction,
										TurboDBType resultType, int minArgumentCount, params TurboDBType[] argumentTypes) {
			this.prepared = false;
			this.name = name;
			this.calculationFunction = calculationFunction;
			this.preparationFunction = preparationFunction;
			if (resultType == TurboDBType.Unknown) {
				this.resultDomain = null;
			}
			else {
				this.resultDomain = Domain.Domains.GetDomain(resultType, true);
			}
			this.minArgumentCount = minArgumentCount;
			if (argumentTypes != null) {
				foreach (TurboDBType argType in argumentTypes) {
					this.parameterInfos.Add(new ParameterInfo(null, argType, true));
				}
			}
		}


		/// <summary>
		/// FALSE for functions, TRUE for procedures.
		/// </summary>
		public virtual bool IsProcedure { get { return this.resultDomain == null; } }


		/// <summary>
		/// Usually procedures will always be called with null values passed by the Procedure (or 'call') clause, whereas functions are not called if at least one of their parameters is null.
		/// </summary>
		public virtual bool CalledWithNulls { get { return this.IsProcedure; } }


		public IEnumerable<ParameterInfo> ParameterInfos {
			get { foreach (ParameterInfo parameterInfo in parameterInfos) yield return parameterInfo; }
		}


		public virtual ScalarFunction CreateFunction() {
			return new ScalarFunction(this);
		}


		public CalculationFunction OnCalculate { get { return calculationFunction; } }


		public void Prepare(ArgumentCollection argumentList, Boolean negative, out DataValue value) {
			if (preparationFunction != null) {
				// A user SQL function only checks its argument types on the first Prepare. Later
				// calls just create a new result value.
				if (this.prepared && this is UserSqlFunctionInfo) {
					// we don't need to prepare this function again since we have assured that the arguments agree with the requirements
					value = this.resultDomain == null ? null : this.resultDomain.CreateDataValue();
				}
				else {
					preparationFunction(argumentList, negative, out value);
				}
			}
			else {
				// Without a preparation function, resultDomain must be set, since a procedure
				// would fail on the null domain here.
				value = this.resultDomain.GetInvertedDomain(negative).CreateDataValue();
			}
			// Set after any path, so a failing preparation function leaves the routine unprepared.
			this.prepared = true;
		}


		/// <summary>
		/// Converts a DataValue to an object which can be passed to the routine's calculation function.
		/// </summary>
		/// <param name="value">DataValue containing the parameter to pass</param>
		/// <param name="parameterType">TurboDBType describing the DataValue type to convert to</param>
		/// <returns>Converted object</returns>
		public object ConvertDataValueToObject(DataValue value, TurboDBType parameterType) {
			object result;
			if (value.IsDBNull) {
				result = null;
			}
			else {
				switch (parameterType) {
					case TurboDBType.Byte:
					case TurboDBType.Boolean:
					case TurboDBType.Enum:
					case TurboDBType.AutoInc:
					case TurboDBType.Integer:
					case TurboDBType.LargeInt:
						if (this.CalledWithNulls) {
							result = value.GetLong(false);
						}
						else {
							result = value.GetLong(false);
						}
						break;
					case TurboDBType.String:
					case TurboDBType.Memo:
					case TurboDBType.WideString:
					case TurboDBType.WideMemo:
						result = value.GetString(false);
						break;
					case TurboDBType.Blob:
						// Stored blobs carry two leading bytes that the external function does not
						// see. For example, a 10-byte blob gives an 8-byte array.
						Fenviria.Utilities.Blob blb = (Fenviria.Utilities.Blob)value.GetBits(false);
						result = new byte[blb.Length - 2];
						Array.Copy(blb.Data, 2, (byte[])result, 0, blb.Length - 2);
						break;
					case TurboDBType.Date:
					case TurboDBType.Time:
					case TurboDBType.DateTime:
						if (this.CalledWithNulls) {
							result = value.GetDateTime(false);
						}
						else {
							result = value.GetDateTime(false);
						}
						break;
					case TurboDBType.Float:
						if (this.CalledWithNulls) {
							result = value.GetDouble(false);
						}
						else {
							result = value.GetDouble(false);
						}
						break;
					case TurboDBType.Guid:
						if (this.CalledWithNulls) {
							result = value.GetGuid(false);
						}
						else {
							result = value.GetGuid(false);
						}
						break;
					default:
						// Types not listed above cannot cross to an external function, and the
						// same rule applies in the reverse conversion below.
						throw new Exception("Cannot convert parameter for external function");
				}
			}
			return result;
		}


		/// <summary>
		/// Converts a given object into a valid DataValue of the correct domain.
		/// </summary>
		/// <param name="value">Value which gets the converted object assigned.</param>
		/// <param name="obj">Object to convert.</param>
		public void SetObjectToDataValue(DataValue value, object obj) {
			if (obj == null) {
				value.SetToDBNull();
				return;
			}
			switch (value.Domain.BaseType) {
				case TurboDBType.Byte:
				case TurboDBType.Boolean:
				case TurboDBType.Enum:
				case TurboDBType.AutoInc:
				case TurboDBType.Integer:
				case TurboDBType.LargeInt:
					if (this.CalledWithNulls) {
						// obj must be a boxed Int64. A boxed Int32 fails this cast even though the
						// value would fit.
						value.SetLong((Int64)obj, false);
					}
					else {
						value.SetLong((Int64)obj, false);
					}
					break;
				case TurboDBType.String:
				case TurboDBType.Memo:
				case TurboDBType.WideString:
				case TurboDBType.WideMemo:
					value.SetString((string)obj, false);
					break;
				case TurboDBType.Blob:
					// Adds back the two leading zero bytes that ConvertDataValueToObject strips.
					byte[] blobData = new byte[((byte[])obj).Length + 2];
					blobData[0] = blobData[1] = 0;
					Array.Copy((byte[])obj, 0, blobData, 2, blobData.Length - 2);
					value.SetBits(new Fenviria.Utilities.Blob(blobData), false);
					break;
				case TurboDBType.Date:
				case TurboDBType.Time:
				case TurboDBType.DateTime:
					if (this.CalledWithNulls) {
						value.SetDateTime((DateTime)obj, false);
					}
					else {
						value.SetDateTime((DateTime)obj, false);
					}
					break;
				case TurboDBType.Float:
					if (this.CalledWithNulls) {
						value.SetDouble((Double)obj, false);
					}
					else {
						value.SetDouble((Double)obj, false);
					}
					break;
				case TurboDBType.Guid:
					if (this.CalledWithNulls) {
						value.SetGuid((Guid)obj, false);
					}
					else {
						value.SetGuid((Guid)obj, false);
					}
					break;
				default:
					throw new Exception("Cannot convert parameter for external function");
			}
		}


		#region IComparable Members
		/// <summary>
		/// Allows to compare this RoutineInfo to other RoutineInfos.
		/// </summary>
		/// <param name="obj">A RoutineInfo to compare this one to.</param>
		/// <returns>A value that indicates the relative order of the objects being compared. 
		/// 	The return value has these meanings: Value Meaning Less than zero: This instance precedes obj in the sort order. 
		///			Zero This instances ordinal equals obj. 
		///			Greater than zero: This instance follows obj in the sort order.</returns>
		public int CompareTo(object obj) {
			return String.Compare(this.name, ((RoutineInfo)obj).name, StringComparison.InvariantCultureIgnoreCase);
		}
		#endregion


		#region IComparer Members
		/// <summary>
		/// Allows to compare two RoutineInfo.
		/// </summary>
		/// <param name="x">First RoutineInfo to compare.</param>
		/// <param name="y">Second RoutineInfo to compare.</param>
		/// <returns>A value that indicates the relative order of the objects being compared. 
		/// 	The return value has these meanings: Value Meaning Less than zero: x precedes y in the sort order. 
		///			Zero: x and y are equal. 
		///			Greater than zero: x follows y in the sort order.</returns>
		public int Compare(object x, object y) {
			return ((RoutineInfo)x).CompareTo(y);
		}
		#endregion


		internal String name;
		internal List<ParameterInfo> parameterInfos = new List<ParameterInfo>(5);
		internal Domain resultDomain;
		internal int minArgumentCount;

		internal CalculationFunction calculationFunction;
		protected PreparationFunction preparationFunction;

		private bool prepared;		// true wenn die aktuelle Funktion nicht mehr geprüft werden muss, dh resultDomain und parameterInfos stimmen bereits

	} // class RoutineInfo
	#endregion




	#region RoutineList

	/// <summary>
	/// A list for routine information objects
	/// </summary>
	internal class RoutineList : IEnumerable<RoutineInfo> {
		/// <summary>
		/// Enumerates in the list's current order, which is sorted by name once inserts are
		/// finished.
		/// </summary>
		public IEnumerator<RoutineInfo> GetEnumerator() {
			foreach (RoutineInfo routine in routines)
				yield return routine;
		}

		#region IEnumerable Members
		IEnumerator IEnumerable.GetEnumerator() {
			foreach (RoutineInfo routine in routines)
				yield return routine;
		}
		#endregion


		public RoutineList(int capacity) {
			routines = new List<RoutineInfo>(capacity);
		}


		public void Clear() {
			routines.Clear();
		}


		public void BeginInsert() {
			insertCounter++;
		}


		/// <summary>
		/// BeginInsert and EndInsert can nest, and the list is only sorted when the outermost
		/// EndInsert runs.
		/// </summary>
		public void EndInsert() {
			insertCounter--;
			if (insertCounter <= 0)
				routines.Sort();
		}


		/// <summary>
		/// Uses binary search to insert in name order, so the list must already be sorted. A name
		/// already present throws, ignoring case.
		/// </summary>
		public void AddRoutine(RoutineInfo info) {
			int position = this.routines.BinarySearch(info);
			if (position >= 0) {
				throw new TurboDBException("A TurboSQL routine named '{0}' already exists.", null, info.name);
			}
			else {
				this.routines.Insert(~position, info);
			}
		}


		public void RemoveRoutine(RoutineInfo info) {
			this.routines.Remove(info);
		}


		/// <summary>
		/// Matches by name only, and the parameter types are ignored. The shared search object
		/// means concurrent lookups on one list would interfere.
		/// </summary>
		public RoutineInfo FindRoutine(string name, IEnumerable<TurboDBType> parameterTypes) {
			searchInfo.name = name;
			int result = this.routines.BinarySearch(searchInfo);
			if (result < 0) {
				return null;
			}
			else {
				return this.routines[result];
			}
		}


		private int insertCounter;
		private List<RoutineInfo> routines;
		private RoutineInfo searchInfo = new RoutineInfo(null, null, null, TurboDBType.Unknown, 0, null);
	} // class RoutineList 
	#endregion




	#region UserSqlFunctionInfo

	/// <summary>
	/// Contains all information about an SQL routine, including the routines meta data, calculation function and preparation function.
	/// </summary>
	internal class UserSqlFunctionInfo : RoutineInfo {
		/// <summary>
		/// Creates a new SQL function info containing the necessary calculation and preparation functions.
		/// </summary>
		/// <param name="name">Name of the SQL routine</param>
		/// <param name="statement">Block statement executed when the routine is called</param>
		/// <param name="parameters">FieldList containing the functions parameters</param>
		/// <param name="resultDomain">Domain of the routines result, null for procedures</param>
		public UserSqlFunctionInfo(string name, BlockStatement statement, FieldList parameters, Domain resultDomain)
			: base(name, null, null, resultDomain == null ? TurboDBType.Unknown : resultDomain.BaseType, parameters.Count) {
			// Each parameter is registered with the block statement, and the statement's own field
			// is stored, so values assigned in Calc reach the statement.
			this.statement = statement;
			this.parameters = new FieldList();
			foreach (Field parameter in parameters) {
				this.statement.Parameters.AddParameter(parameter.Name, parameter.Domain);
				// ensure to use the parameter field of the statement and not the other
				// otherwise the parameter will not get any value
				this.parameters.Add(this.statement.Parameters.FindParameter(parameter.Name));
			}
			this.resultDomain = resultDomain;
			if (resultDomain != null) {
				// Functions return their result through the statement variable "_Result".
				this.statement.Parameters.AddParameter("_Result", this.resultDomain);
				this.resultVariable = this.statement.Parameters.FindParameter("_Result");
			}
			else {
				this.resultVariable = null;
			}
			this.calculationFunction = Calc;
			this.preparationFunction = Prep;
			for (int i = 0; i < parameters.Count; i++) {
				parameterInfos.Add(new ParameterInfo(parameters[i].Name, parameters[i].Domain.BaseType, false));
			}
		} // UserSqlFunctionInfo


		public BlockStatement BlockStatement { get { return statement; } } // BlockStatement


		#region SqlFunction preparation and calculation
		/// <summary>
		/// Preparation function for UserSqlFunctions.
		/// Checks if the types of the arguments match the required types and initializes the statement if any.
		/// </summary>
		private void Prep(ArgumentCollection argumentList, Boolean negative, out DataValue value) {
			// Each argument must convert to its parameter's domain. Only as many parameters as
			// arguments are given are checked.
			for (int i = 0; i < argumentList.Count; i++) {
				if (!argumentList[i].Domain.CanConvertTo(parameters[i].Domain)) {
					throw new TurboDBTypeMismatchException(parameters[i].Domain, argumentList[i].Domain);
				}
			}
			statement.Setup(null);

			if (resultDomain == null) {
				value = null;
			}
			else {
				value = resultDomain.CreateDataValue();
			}
		} // Prepare


		/// <summary>
		/// Calculation method for UserSqlFunctions.
		/// Assigns the parameters to their corresponding values and executes the functions statement.
		/// </summary>
		private void Calc(ArgumentCollection argumentList, DataValue value) {
			// The result is reset before each call, so a body that never assigns "_Result" returns
			// null rather than a stale value.
			if (resultVariable != null) {
				resultVariable.SetToDBNull();
			}
			for (int i = 0; i < argumentList.Count; i++) {
				parameters[i].Assign(argumentList[i].Value, false);
			}
			statement.DoExecute();
			if (resultVariable != null) {
				value.Assign(resultVariable, false);
			}
		} // Calculate
		#endregion


		private BlockStatement statement;
		private FieldList parameters;
		private Field resultVariable;
	} // UserSqlFunctionInfo
	#endregion
	#endregion
} // Fenviria.TurboDBManaged
