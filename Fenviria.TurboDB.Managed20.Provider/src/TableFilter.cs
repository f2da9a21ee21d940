/*
 * Filters the rows of a sub-expression by a search condition and passes fields, keys and column
 * count through unchanged. When a grouper lies below, Prepare first rewrites aggregates and
 * grouping expressions in the condition into column references, so the filter acts as a HAVING
 * clause. Navigation pulls rows from the sub-expression and skips each row whose condition is not
 * True.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class TableFilter : TableExpressionNode
	{

		internal TableFilter( LocalSession database, SearchCondition condition, TableExpressionNode tableSubExpression ) :
			base(database)
		{
			this.tableSubExpression = tableSubExpression;
			this.condition = condition;
		}


		internal TableFilter( TableFilter source ) : base( source )
		{
			this.tableSubExpression = (TableExpressionNode) source.tableSubExpression.Clone();
			if (source.condition != null)
				this.condition = source.condition.Clone();
		}


		public override TableExpressionNode Clone()
		{
			return new TableFilter(this);
		}


		/// <summary>
		/// Nonstandard SQL text of the table expression.
		/// </summary>
		public override String SqlText
		{
			get
			{
				String result = tableSubExpression.SqlText;
				if (condition != null)
					result += " WHERE " + condition.SqlText;
				return result;
			}
		}


		/// <summary>
		/// List of fields the table expression consists of.
		/// </summary>
		public override FieldList Fields
		{
			get { return tableSubExpression.Fields; }
		}


		public override void ExpandJokers( IEnumerable<SelectElement> selectElements )
		{
			tableSubExpression.ExpandJokers(selectElements);
		}


		public override void Prepare( IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItem )
		{
			// if the tableFilter is based on a grouper, exchange all aggregate functions and all grouping expressions inside the condition with columns.
			TableGrouper tableGrouper = FindTableGrouper(tableSubExpression);
			if (tableGrouper != null && condition != null)
			{
				AggregateExchangeVisitor exchanger = new AggregateExchangeVisitor(tableGrouper);
				condition.Traverse(exchanger);
				foreach (Expression groupingExpression in tableGrouper.GroupingExpressions)
				{
					GroupingReplaceVisitor visitor = new GroupingReplaceVisitor(groupingExpression);
					condition.Traverse(visitor);
				}
			}

			tableSubExpression.Prepare(parameters, condition, null);
			if (condition != null)
			try
			{
				// The condition binds against the fields the prepared sub-expression exposes, so
				// it can only be prepared after the sub-expression's Prepare.
				condition.Prepare(tableSubExpression.Fields, parameters, session);
			}
			catch (TurboDBException e)
			{
				string msg = String.Format("The condition '{0}' is invalid.", condition.SqlText);
				// The extra hint is added only above a grouper, where unresolvable names usually
				// mean the condition uses a column that is neither grouped nor aggregated.
				if (tableGrouper != null)
					msg += " Check whether it is based on the grouping and aggregate expressions.";
				throw new TurboDBException(msg, e);
			}
		}


		public override void Unprepare()
		{
			if (condition != null)
				condition.Unprepare();
			tableSubExpression.Unprepare();
		}


		public override void Traverse( ITableExpressionVisitor visitor )
		{
			if (visitor.Perform(this))
				tableSubExpression.Traverse(visitor);
		}


		public override Boolean MoveFirst()
		{
			Boolean success = tableSubExpression.MoveFirst();
			// Only LogicalValue.True keeps a row. A condition that is not True, such as a
			// comparison against a null column, moves on through MoveNext.
			if (success && condition != null && condition.Evaluate() != LogicalValue.True)
				success = MoveNext();
			return success;
		}


		public override Boolean MoveNext()
		{
			Boolean success = false;
			// Loops until a row satisfies the condition or the sub-expression runs out, in which
			// case false is returned.
			while (!success && tableSubExpression.MoveNext())
			{
				// do not use System.Convert for efficiency reasons
				success = ( condition == null || condition.Evaluate() == LogicalValue.True );
			}
			return success;
		}


		public override int ColumnCount
		{
			get { return tableSubExpression.ColumnCount; }
		}


		public override int KeyCount
		{
			get { return tableSubExpression.KeyCount; }
		}


		public override IEnumerable<Key> Keys
		{
			get { return tableSubExpression.Keys; }
		}


		public override Key PrimaryKey
		{
			get { return tableSubExpression.PrimaryKey; }
		}


		private TableExpressionNode tableSubExpression;
		private SearchCondition condition;
	}
}
