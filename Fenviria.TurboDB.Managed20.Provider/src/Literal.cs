/*
 * Holds a constant value taken from the statement. The value is fixed at construction, so Prepare,
 * Unprepare and DoCalculate do nothing. The only later change comes from TryForceDomain, which
 * converts a text literal into another type.
 */
using System;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class Literal : Factor {
		
		internal Literal(object value, bool negative) : base(false) {
			// A NULL literal gets a nullable text value set to DBNull, since no other type can be
			// inferred from it.
			if (value == System.DBNull.Value) {
				this.value = Domain.Domains.GetDomain(TurboDBType.String, true).CreateDataValue();
				this.value.SetToDBNull();
				this.negative = negative;
			}
			else {
				// The type is chosen from the runtime value and inverted when negative. For
				// example, 5 with negative set is stored as -5, and the sign flag is then cleared.
				this.value = Domain.Domains.GetDomain(value, true).GetInvertedDomain(negative).CreateDataValue();
				this.value.SetValue(value, false);
				if(negative) this.InvertValue();
				this.negative = false;
			}
		}

		/// <summary>
		/// The value is inverted here and its sign cleared, so calling Calculate never inverts it a
		/// second time.
		/// </summary>
		internal Literal(object value, bool negative, Domain domain) {
			this.negative = negative;
			this.value   = domain.CreateDataValue();
			this.value.SetValue(value, false);
			if(negative) this.InvertValue();
			this.negative = false;
		}

		internal Literal(Literal source) : base(source) {
			this.value = source.value.Clone();
		}
		
		internal override Factor Clone() {
			return new Literal(this);
		}
		
		internal override string SqlText {
			get {return value.SqlText;}
		}

		internal override bool IsConstant {
			get {return true;}
		}

		internal override bool Traverse(IExpressionVisitor visitor) {
			return base.Traverse(visitor);
		}
		
		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			return;
		}
		
		internal override bool IsPrepared() {
			return true;
		}

		internal override bool TryForceDomain(Domain domain) {
			if(this.Domain is StringDomain) {
				DataValue value = domain.CreateDataValue();
				try {
					// A failed conversion is caught and reported as false, which leaves the
					// original text value in place.
					value.Assign(this.value, true);
					this.value = value;
					return true;
				} catch (Exception) {
					return false;
				}
			} else {
				return false;
			}
		}

		internal override void Unprepare() {
			return;
		}

		protected override void DoCalculate() {
			return;
		}
	} // class Literal
} // namespace Fenviria.TurboDBManaged
