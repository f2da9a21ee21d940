using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class SelectFactor : Factor {
		TableExpressionNode selectExpression;

		public SelectFactor(bool isNegative, TableExpressionNode selectExpression)
			: base(isNegative) {
				this.selectExpression = selectExpression;
		}

		public SelectFactor(SelectFactor source) : base(source) {
			this.selectExpression = source.selectExpression.Clone();
		}
		
		internal override Factor Clone() {
			return new SelectFactor(this);
		}
		
		internal override string SqlText {
			get {return "(" + selectExpression.SqlText + ")";}
		}

		internal override bool IsConstant {
			get {return false;}
		}
		
		/// <summary>
		/// The subquery sees both contexts, so it may refer to columns of the outer row. Its first
		/// output column sets this factor's type.
		/// </summary>
		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			selectExpression.Prepare(FieldList.CreateUnion(primaryContext, secondaryContext), null, null);
			value = selectExpression.Fields[0].Domain.GetInvertedDomain(negative).CreateDataValue();
		}

		internal override bool IsPrepared() {
			return false;
		}
		
		internal override void Unprepare() {
			selectExpression.Unprepare();
		}

		/// <summary>
		/// Only the first row's first column is used; with no rows the result is DBNull.
		/// </summary>
		protected override void DoCalculate() {
			if (this.selectExpression.MoveFirst()) {
				this.value.Assign(selectExpression.Fields[0], false);
			} else {
				this.value.SetToDBNull();
			}
		}
	} // class SelectFactor
} // namespace Fenviria.TurboDBManaged
