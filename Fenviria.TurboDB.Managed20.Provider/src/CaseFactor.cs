/*
 * Evaluates an SQL CASE expression as a factor. Each branch pairs an optional search condition
 * with a result expression, and a branch without a condition acts as ELSE. Prepare binds every
 * branch and works out one result type for all of them, creating the value that DoCalculate later
 * fills from the first matching branch. Prepare must run before Calculate, and Unprepare releases
 * each branch again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class CaseFactor : Factor {
		public CaseFactor(bool isNegative) : base(isNegative) {
		}

		/// <summary>
		/// Copies the sign, the value and every branch with its own condition and expression.
		/// </summary>
		public CaseFactor(CaseFactor source) : base(source) {
			foreach(CaseBranch branch in source.branches)
				this.branches.Add(new CaseBranch(branch.condition == null ? null : branch.condition.Clone(), branch.expression.Clone()));
		}

		/// <summary>
		/// Branches are kept in the order they are added, which is the order they are tested; pass
		/// a null condition for the ELSE branch.
		/// </summary>
		public void AddBranch(SearchCondition condition, Expression expression) {
			this.branches.Add(new CaseBranch(condition, expression));
		}
		
		internal override Factor Clone() {
			return new CaseFactor(this);
		}
		
		internal override string SqlText {
			get {
				StringBuilder result = new StringBuilder("CASE"); 
				foreach(CaseBranch branch in branches) {
					if(branch.condition == null) {
						result.Append(" ELSE ");
						result.Append(branch.expression.SqlText);
					} else {
						result.Append(" WHEN ");
						result.Append(branch.condition.SqlText);
						result.Append(" THEN ");
						result.Append(branch.expression.SqlText);
					}
				}
				result.Append(" END");
				return result.ToString();
			}
		}

		internal override bool IsConstant {
			// Reported as non-constant regardless of what its branches are.
			get {return false;}
		}
		
		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			if(branches.Count < 1)
				throw new TurboDBException("CASE statement requires at least one branch.");
			
			// prepare all of the branches
			foreach(CaseBranch branch in branches) {
				if(branch.condition != null) branch.condition.Prepare(primaryContext, secondaryContext, sessionServices);
				branch.expression.Prepare(primaryContext, secondaryContext, sessionServices);
			}
			
			// The result type starts from the first branch and is widened with each later branch.
			// For example, with THEN 1 followed by ELSE '2', if the text literal '2' has no common
			// super type with the number, it is forced to the first branch's type (or its nullable
			// form) and re-prepared before widening is tried again.
			Domain domain = branches[0].expression.Value.Domain;
			
			for(int i = 1; i < branches.Count; i++) {
				Domain inner = Domain.GetSuperDomain(domain, branches[i].expression.Value.Domain);
				if(inner == null && branches[i].expression.IsLiteral && branches[i].expression.Value.Domain.IsStringType) {
					if (branches[i].expression.TryForceDomain(domain) || branches[i].expression.TryForceDomain(domain.GetNullableDomain(true))) {
						branches[i].expression.Prepare(primaryContext, secondaryContext, sessionServices);
						inner = Domain.GetSuperDomain(domain, branches[i].expression.Value.Domain);
					}
				}
				if(inner == null)
					throw new TurboDBException("Cannot determine result type of CASE from '" + domain.SqlText + "' and '" + 
						branches[i].expression.Value.Domain.SqlText + "'.");
				domain = inner;
			}
			
			// Without an ELSE branch the result is null when no condition holds.
			if(branches[branches.Count - 1].condition != null)
				domain = domain.GetNullableDomain(true);
			this.value = domain.CreateDataValue();
		}
		
		internal override bool IsPrepared() {
			// Only the first branch's expression is checked.
			return this.branches[0].expression.IsPrepared;
		}

		/// <summary>
		/// Branches are tested in order and the first true condition wins; a branch without a
		/// condition always matches. If nothing matches, the value is null.
		/// </summary>
		protected override void DoCalculate() {
			// The value is cleared only when there is no ELSE branch, because otherwise some
			// branch always assigns it.
			if(branches[branches.Count - 1].condition != null)
				this.value.SetToDBNull();
			foreach(CaseBranch branch in branches) {
				if(branch.condition == null) {
					// we have an else branch or a constant branch
					branch.expression.Calculate();
					this.value.Assign(branch.expression.Value, false);
					break;
				} else if((branch.condition.Evaluate() == LogicalValue.True)) {
					branch.expression.Calculate();
					this.value.Assign(branch.expression.Value, false);
					break;
				}
			}
		}
		
		internal override void Unprepare() {
			foreach(CaseBranch branch in branches) {
				if(branch.condition != null) branch.condition.Unprepare();
				branch.expression.Unprepare();
			}
		}
		
		private struct CaseBranch {
			public SearchCondition	condition;
			public Expression		expression;
			
			public CaseBranch(SearchCondition condition, Expression expression) {
				this.condition	= condition;
				this.expression	= expression;
			}
		}

		/// <summary>
		/// A capacity of 10 is only an initial size; any number of branches may be added.
		/// </summary>
		List<CaseBranch> branches = new List<CaseBranch>(10);
	} // class CaseFactor
} // namespace Fenviria.TurboDBManaged
