/*
 * Exposes a public static method from an external CLR assembly as a user-defined database function
 * whose result type comes from an optional result domain. The constructor records where the method
 * lives and what its parameter domains are, and Init registers Prep and Calc as the routine's
 * preparation and calculation callbacks. Prep must run before Calc: it loads the assembly,
 * resolves and type-checks the method, and allocates the argument buffer. Calc then converts each
 * database argument to a CLR object, invokes the method and writes its return value into the
 * DataValue that Prep created.
 */
using System;
using System.Reflection;

namespace Fenviria.TurboDBManaged {
	
	internal class UserClrFunctionInfo : RoutineInfo {
		
		public UserClrFunctionInfo(string name, AssemblyName assemblyName, string className, string methodName, FieldList parameters, Domain resultDomain)
			: base(name, null, null, resultDomain == null ? TurboDBType.Unknown : resultDomain.BaseType, parameters.Count, new TurboDBType[0]) {
			this.assemblyName = assemblyName;
			this.className = className;
			this.methodName = methodName;
			// The parameter list is copied into a new FieldList, so later changes to the caller's
			// list do not reach this function.
			this.parameters = new FieldList(parameters);
			Init(resultDomain);
		}

		private void Init(Domain resultDomain) {
			this.resultDomain = resultDomain;

			calculationFunction = new CalculationFunction(Calc);
			preparationFunction = new PreparationFunction(Prep);

			for (int i = 0; i < parameters.Count; ++i)
				parameterInfos.Add(new ParameterInfo(parameters[i].Name, parameters[i].Domain.BaseType, false));
			// Every declared parameter is required, so the minimum argument count equals the
			// number of parameters.
			minArgumentCount = parameterInfos.Count;
		} // Init()

		private void CheckType(string parameterName, Type clrType, bool nullable, TurboDBType baseType) {
			Type requiredType;
			// Integer-like types such as Boolean, Byte, Enum and Link all expect long, and the
			// three date and time types all expect DateTime. The Nullable form is required only
			// when nullable is true. For example, an Integer parameter with nullable true must be
			// declared as long? in the external method.
			switch (baseType) {
				case TurboDBType.AutoInc:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Boolean:
					requiredType = nullable ? typeof(System.Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Blob:
					requiredType = typeof(byte[]);
					break;
				case TurboDBType.Byte:
					requiredType = nullable ? typeof(System.Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Date:
					requiredType = nullable ? typeof(Nullable<DateTime>) : typeof(DateTime);
					break;
				case TurboDBType.DateTime:
					requiredType = nullable ? typeof(Nullable<DateTime>) : typeof(DateTime);
					break;
				case TurboDBType.Enum:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Float:
					requiredType = nullable ? typeof(Nullable<double>) : typeof(double);
					break;
				case TurboDBType.Guid:
					requiredType = nullable ? typeof(Nullable<Guid>) : typeof(Guid);
					break;
				case TurboDBType.Integer:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Link:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.LargeInt:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.Memo:
					requiredType = typeof(string);
					break;
				case TurboDBType.SmallInt:
					requiredType = nullable ? typeof(Nullable<long>) : typeof(long);
					break;
				case TurboDBType.String:
					requiredType = typeof(string);
					break;
				case TurboDBType.Time:
					requiredType = nullable ? typeof(Nullable<DateTime>) : typeof(DateTime);
					break;
				case TurboDBType.WideMemo:
					requiredType = typeof(string);
					break;
				case TurboDBType.WideString:
					requiredType = typeof(string);
					break;
				case TurboDBType.Relation:
					requiredType = typeof(long[]);
					break;
				default:
					requiredType = null;
					break;
			}
			if (!clrType.Equals(requiredType)) {
				string requiredTypeName;
				// The message shows a Nullable requirement as Nullable<Int64> rather than the
				// reflection name of the generic type.
				if (requiredType.IsGenericType) {
					requiredTypeName = string.Format("Nullable<{0}>", requiredType.GetGenericArguments()[0].Name);
				} else {
					requiredTypeName = requiredType.Name;
				}
				throw new TurboDBException("Parameter '{0}' of the external CLR method '{1}.{2}' has not the required type '{3}'.", null, parameterName, className, methodName, requiredTypeName);
			}
		}

		private void Prep(ArgumentCollection argumentList, bool negative, out DataValue value) {
			Assembly assembly = Assembly.Load(assemblyName);
			// The name is replaced with the loaded assembly's own name, so later messages and
			// loads use its full identity.
			assemblyName = assembly.GetName();

			externalType = assembly.GetType(className);
			if (externalType == null)
				throw new TurboDBException("External CLR class '{0}' for user-defined function '{1}' not found in assembly '{2}'.", null, className, methodName, assemblyName.Name);

			// The lookup accepts only public static methods, so an instance method with the right
			// name is reported as not found.
			methodInfo = externalType.GetMethod(methodName, functionBindingFlags);
			if (methodInfo == null)
				throw new TurboDBException("External CLR method '{0}' not found in class '{1}' or not a unique static public function.", null, methodName, className);

			System.Reflection.ParameterInfo[] parameterInfos = methodInfo.GetParameters();
			if (parameterInfos.Length != minArgumentCount)
				throw new TurboDBException("External CLR method '{0}' has not the specified number of arguments.", null, methodName);
			for (int i = 0; i < parameterInfos.Length; ++i) {
				// A parameter must be Nullable only when its domain allows nulls and the function
				// is called with nulls, as set by CalledWithNulls.
				CheckType(parameterInfos[i].Name, parameterInfos[i].ParameterType, parameters[i].Domain.Nullable && CalledWithNulls, parameters[i].Domain.BaseType);
			}

			// The buffer is allocated once here and refilled by every Calc call instead of being
			// recreated.
			arguments = new object[methodInfo.GetParameters().Length];

			if (resultDomain != null) {
				CheckType("<return value>", methodInfo.ReturnType, resultDomain.Nullable && CalledWithNulls, resultDomain.BaseType);
				value = resultDomain.CreateDataValue();
			} else {
				value = null;
			}
		}

		private void Calc(ArgumentCollection argumentList, DataValue value) {
			for (int i = 0; i < arguments.Length; ++i) {
				// The conversion uses the base-class parameter infos built in Init, not the
				// reflection parameters checked in Prep.
				arguments[i] = ConvertDataValueToObject(argumentList[i].Value, parameterInfos[i].Domain.BaseType);
			}

			// The first argument is null because the method is static, so there is no target
			// instance.
			object Result = methodInfo.Invoke(null, arguments);

			// The result is discarded when there is no result domain, because Prep then supplied
			// no DataValue to fill.
			if (resultDomain != null)
				SetObjectToDataValue(value, Result);
		}
		
		const BindingFlags functionBindingFlags = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static;
		// External assembly, class and method name
		AssemblyName assemblyName;
		string className;
		string methodName;

		FieldList parameters;
		/// <summary>
		/// The resolved type, the method and the argument buffer stay null until Prep has run.
		/// </summary>
		Type externalType;
		MethodInfo methodInfo;
		object[] arguments;
    }
}
