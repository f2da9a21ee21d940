/*
 * Models the multiplicative level of an SQL value expression as a left-leaning chain of terms
 * joined to factors by *, /, % or div, with a lone factor as the base case. Prepare binds factors
 * and picks each node's result type, converting text literals to numbers where a type cannot
 * otherwise be found. Calculate then computes into those values, and Unprepare releases them.
 * Expression builds on Terms the same way Terms build on Factors.
 */
using System;
using System.Text;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

	internal class Term {
		TermType	type;
		Term		leftTerm;
		Factor		rightFactor;
		
		DataValue	value;

		internal Term(Factor factor) {
			this.rightFactor = factor;
			this.type		 = TermType.Factor;
			this.leftTerm	 = null;
		}

		/// <summary>
		/// For a * b / c, the outer term is a Quotient with inner term a * b and factor c.
		/// </summary>
		internal Term(Term innerTerm, TermType type, Factor factor) {
			this.rightFactor = factor;
			this.type        = type;
			this.leftTerm    = innerTerm;
		}
		
		internal Term(Term source) {
			this.type        = source.type;
			this.rightFactor = source.rightFactor.Clone();
			if(source.leftTerm != null) 
				this.leftTerm = source.leftTerm.Clone();
			if(source.value != null) 
				this.value    = source.value.Clone();
		}
		
		internal Term Clone() {
			return new Term(this);
		}

		internal void ConvertToFactor(Factor factor) {
			Unprepare();
			type        = TermType.Factor;
			leftTerm    = null;
			rightFactor = factor;
		}

		internal bool IsFactor {
			get {return this.leftTerm == null;}
		}

		internal bool IsLiteral {
			get {return leftTerm == null && this.rightFactor is Literal;}
		}
		
		/// <summary>
		/// As in Expression.SqlText, the right factor is written first and the left side is
		/// inserted in front, which keeps source order.
		/// </summary>
		internal string SqlText {
			get {
				StringBuilder text = new StringBuilder(rightFactor.SqlText);
				switch(type) {
					case TermType.Product:
						text.Insert(0, " * ");
						text.Insert(0, leftTerm.SqlText);
						break;
					case TermType.Quotient:
						text.Insert(0, " / ");
						text.Insert(0, leftTerm.SqlText);
						break;
					case TermType.Modulo:
						text.Insert(0, " % ");
						text.Insert(0, leftTerm.SqlText);
						break;
					case TermType.Division:
						text.Insert(0, " div ");
						text.Insert(0, leftTerm.SqlText);
						break;
				}
				return text.ToString();
			}
		}
		
		internal bool IsConstant {
			get {
				bool constant = rightFactor.IsConstant;
				if(constant && InnerTerm != null)
					constant = leftTerm.IsConstant;
				return constant;
			}
		}

		/// <summary>
		/// Matches the right factor and operator, then recurses into the left. A one-factor term is
		/// compared against another term only by its factor and type.
		/// </summary>
		internal bool IsSame(Term term) {
			bool sameness = rightFactor.IsSame(term.rightFactor);
			sameness &= this.type == term.type;
			if(sameness && leftTerm != null)
				sameness = leftTerm.IsSame(term.leftTerm);
			return sameness;
		}

		internal void Traverse(IExpressionVisitor visitor) {
			if(visitor.Perform(this)) {
				if(leftTerm != null) leftTerm.Traverse(visitor);
				rightFactor.Traverse(visitor);
			}
		}

		internal Factor Factor {
			get {return rightFactor;}
		}
		
		internal TermType Type {
			get {return type;}
		}

		internal Term InnerTerm {
			get {return leftTerm;}
		}
		
		internal Domain Domain {
			// Reads value directly, so it is only usable after Prepare.
			get {return value.Domain;}
		}

		internal DataValue Value {
			get {return value;}
		}

		internal void SetFactor(Factor factor) {
			this.rightFactor = factor;
		}

		internal void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			rightFactor.Prepare(primaryContext, secondaryContext, sessionServices);
			// A single factor shares the factor's value object; only compound terms create their
			// own.
			if(leftTerm == null) 
				value =  rightFactor.Value;
			else {
				leftTerm.Prepare(primaryContext, secondaryContext, sessionServices);
				Domain resultType = null;
				switch(type) {
					case TermType.Product:
						resultType = Domain.CreateMulDataType(leftTerm.Domain, rightFactor.Domain);
						break;
					case TermType.Quotient:
						resultType = Domain.CreateDivDataType(leftTerm.Domain, rightFactor.Domain);
						break;
					case TermType.Modulo:
						if (!rightFactor.Domain.IsIntegerType || !leftTerm.Domain.IsIntegerType) {
							throw new TurboDBException("Modulo operator % requires integers as the operands.");
						}
							// Modulo keeps the left operand's integer type and takes its
							// nullability from the right operand.
							resultType = leftTerm.Domain.GetNullableDomain(rightFactor.Domain.Nullable);
						break;
					case TermType.Division:
						if (!rightFactor.Domain.IsIntegerType || !leftTerm.Domain.IsIntegerType) {
							throw new TurboDBException("Division operator div requires integers as the operands.");
						}
						resultType = leftTerm.Domain.GetInvertedDomain(true).GetNullableDomain(rightFactor.Domain.Nullable);
						break;
				}
				// A text literal on the left is itself converted to nullable Float.
				// If no conversion works the term is left without a value.
				if (resultType == null) {
					// A text literal on the right, such as the '4' in 3 * '4', is forced to the
					// left's type and the whole term is prepared again. This works because
					// preparing a Literal changes nothing.
					if (rightFactor is Literal && rightFactor.Domain.IsStringType && !leftTerm.Domain.IsStringType) {
						if (rightFactor.TryForceDomain(leftTerm.Domain)) {
							//try it again
							this.Prepare(primaryContext, secondaryContext, sessionServices);
							return;
						}
					} else if (leftTerm.IsLiteral && leftTerm.Domain.IsStringType) {
						if (leftTerm.TryForceDomain(Domain.Domains.GetDomain(TurboDBType.Float, true))) {
							//try it again
							this.Prepare(primaryContext, secondaryContext, sessionServices);
							return;
						}
					} else {
						throw new TurboDBCalculationException("Cannot calculate product or quotient of " + 
							rightFactor.Domain.SqlText + " and " + leftTerm.Domain.SqlText, null);
					}
				} else
					value = resultType.CreateDataValue();
			}
		}

		internal bool IsPrepared() {
			bool prepared = rightFactor.IsPrepared();
			if (leftTerm != null) prepared &= leftTerm.IsPrepared();
			return prepared;
		}

		/// <summary>
		/// Only a single-factor term can be forced, and on success it takes over the factor's new
		/// value.
		/// </summary>
		internal bool TryForceDomain(Domain domain) {
			bool forced = false;
			if(this.leftTerm == null) {
				if (this.rightFactor.TryForceDomain(domain)) {
					this.value = rightFactor.Value;
					forced = true;
				}
			}
			
			return forced;
		}
		internal void Unprepare() {
			this.value = null;
			rightFactor.Unprepare();
			if(leftTerm != null) leftTerm.Unprepare();
		}

		internal void Calculate() {
			// The right factor is calculated before the left term, and each step writes into
			// values created by Prepare.
			rightFactor.Calculate();
			if(leftTerm == null) return;
			leftTerm.Calculate();
			switch(type) {
				case TermType.Product:
					value.Assign(leftTerm.Value, false);
					value.MultiplyBy(rightFactor.Value);
					break;
				case TermType.Quotient:
					value.Assign(leftTerm.Value, false);
					value.DivideBy(rightFactor.Value);
					break;
				case TermType.Modulo:
					// A NULL operand or a zero divisor yields NULL instead of an exception.
					// Otherwise C# integer rules apply: 7 % 2 is 1, -7 % 2 is -1 and 7 div 2 is 3.
					if (leftTerm.Value.IsDBNull || rightFactor.value.IsDBNull || rightFactor.Value.GetLong(false) == 0) {
						value.SetToDBNull();
					} else {
						value.SetLong(leftTerm.Value.GetLong(false) % rightFactor.Value.GetLong(false), false);
					}
					break;
				case TermType.Division:
					if (leftTerm.Value.IsDBNull || rightFactor.value.IsDBNull || rightFactor.Value.GetLong(false) == 0) {
						value.SetToDBNull();
					} else {
						value.SetLong(leftTerm.Value.GetLong(false) / rightFactor.Value.GetLong(false), false);
					}
					break;
			}			
		}

		/// <summary>
		/// Returns null for a compound term; for a plain term it gives the single factor.
		/// </summary>
		internal Factor GetFactor() {
			return (leftTerm == null) ? rightFactor : null;
		}

		internal Literal GetLiteral() {
			return IsLiteral ? (Literal)rightFactor : null;
		}
	}
}
