/*
 * Base class for the leaves of an expression tree: columns, literals, CASE, parenthesised
 * expressions and subqueries. Each subclass creates its value in Prepare and fills it in
 * DoCalculate. Calculate then negates the result when the factor's negative flag is set.
 */
using System;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal abstract class Factor {
		
		protected internal DataValue	value;
		protected internal bool			negative;

		internal abstract Factor		Clone();
		
		internal abstract string		SqlText {get;}
		
		internal abstract bool			IsConstant {get;}

		internal abstract void			Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices);
		
		internal abstract bool			IsPrepared();

		internal abstract void			Unprepare();
		
		internal Factor() {
		}

		internal Factor(bool negative) {
			this.negative = negative;
		}
		
		internal Factor(Factor source) {
			this.negative = source.negative;
			if(source.value != null)
				this.value = source.value.Clone();
		}

		/// <summary>
		/// Two factors are the same when their SQL text matches ignoring case, so different objects
		/// for the same column compare equal.
		/// </summary>
		internal bool IsSame(Factor factor) {
			return SqlText.Equals(factor.SqlText, System.StringComparison.InvariantCultureIgnoreCase);
		}

		internal virtual bool Traverse(IExpressionVisitor visitor) {
			return visitor.Perform(this);
		}
		
		internal bool Negative {
			get {return this.negative;}
		}
		
		internal Domain Domain {
			get {
				if(value != null) return value.Domain;
				else return null;
			}
		}

		internal TurboDBType TurboDBType {
			get {return Domain.BaseType;}
		}

		internal virtual bool IsColumnReference {
			get {return false;}
		}
		
		internal virtual DataValue Value {
			get {return value;}
		}

		internal void SetNegative(bool negative) {
			this.negative = negative;
		}

		internal virtual bool TryForceDomain(Domain domain) {
			return false;
		}

		internal void Calculate() {
			DoCalculate();
			if(negative) this.InvertValue();
		}

		protected virtual void DoCalculate() {
		}
		
		protected virtual void InvertValue() {
			// Only floating-point and integer values can be negated, so 5 becomes -5. Any other
			// type, such as text, throws.
			if(value.Domain.IsDoubleType)
				value.SetDouble(-value.GetDouble(false), false);
			else if(value.Domain.IsIntegerType)
				value.SetLong(-value.GetLong(false), false);
			else throw new TurboDBCalculationException("Value of type '" + value.Domain.SqlText + "' can not be inverted", null);
		}
	} // class Factor
} // namespace Fenviria.TurboDBManaged
