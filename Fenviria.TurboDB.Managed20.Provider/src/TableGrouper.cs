/*
 * Groups the rows of a sub-expression and yields one row per group, whose fields hold the grouping
 * values followed by the aggregate results. Prepare wraps the sub-expression in a TableSorter on
 * the grouping expressions so rows with equal keys become adjacent, then builds the field list.
 * MoveNext scans adjacent rows until a grouping value changes, accumulating aggregates along the
 * way. Aggregates reach the grouper through AggregateExchangeVisitor, which also points conditions
 * and sort items at the "_Aggregate" fields. GroupingReplaceVisitor points expressions equal to a
 * grouping expression at the "_Grouping" fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Implements a decorator for a table expression to group the table's rows.
	/// </summary>
	internal class TableGrouper : TableExpressionNode
	{

		internal TableGrouper(LocalSession database, TableExpressionNode tableSubExpression, IEnumerable<Expression> groupingExpressions, Boolean fakeRow)
			: base(database)
		{
			this.tableSubExpression = tableSubExpression;
			if (groupingExpressions != null)
				this.groupingExpressions.InsertRange(0, groupingExpressions);
			this.fakeRow = fakeRow;
		}


		internal TableGrouper(TableGrouper source)
			: base(source)
		{
			// The copy shares the sub-expression and the grouping expression objects with the
			// source instead of cloning them, and starts with no aggregates.
			this.tableSubExpression = source.tableSubExpression;
			if (source.groupingExpressions != null)
				this.groupingExpressions.InsertRange(0, source.groupingExpressions);
			this.fakeRow = source.fakeRow;
		}


		/// <summary>
		/// Returns an enumerable list of the grouping expressions which are calculated to determine the next group of rows.
		/// </summary>
		internal IEnumerable<Expression> GroupingExpressions
		{
			get
			{
				foreach (Expression gr in groupingExpressions)
					yield return gr;
			}
		}


		internal void AddGroupingExpression( Expression groupingExpression )
		{
			groupingExpressions.Add(groupingExpression);
		}


		internal void AddAggregate( AggregationFunction aggregate )
		{
			bool doAdd = true;
			// Aggregates are deduplicated by SQL text, so the same SUM(x) in the select list and
			// in a HAVING condition share one accumulator and one field.
			foreach (AggregationFunction agg in aggregationFunctions)
			{
				if (agg.SqlText == aggregate.SqlText)
				{
					doAdd = false;
					break;
				}
			}
			if (doAdd)
				aggregationFunctions.Add(aggregate);
		}


		public override TableExpressionNode Clone()
		{
			return new TableGrouper(this);
		}


		/// <summary>
		/// Nonstandard SQL text of the table expression.
		/// </summary>
		public override String SqlText
		{
			get
			{
				StringBuilder result = new StringBuilder(tableSubExpression.SqlText + " GROUP BY ");
				for (int i = 0; i < groupingExpressions.Count; i++)
				{
					if (i > 0)
						result.Append(", ");
					result.Append( groupingExpressions[i].SqlText );
				}

				return result.ToString();
			}
		}


		/// <summary>
		/// List of fields the table expression consists of.
		/// </summary>
		public override FieldList Fields
		{
			get { return fields; }
		}


		public override void ExpandJokers( IEnumerable<SelectElement> selectElements )
		{
			tableSubExpression.ExpandJokers( selectElements );
		}


		public override void Prepare( IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems )
		{
			// Sorting ascending on every grouping expression places the rows of a group next to
			// each other. MoveNext relies on this, since it closes a group at the first differing
			// row.
			if (groupingExpressions.Count > 0)
			{
				// Assert sorting: Group by requires a sorting
				tableSubExpression = new TableSorter(session, tableSubExpression);
				foreach (Expression expression in groupingExpressions)
					((TableSorter)tableSubExpression).AddSortItem(expression, false);
			}

			tableSubExpression.Prepare(parameters, null, null);


			// Build list of available fields
			// One field for every grouping expression ...
			for (int i = 0; i < groupingExpressions.Count; i++)
			{
				groupingExpressions[i].Prepare(tableSubExpression.Fields, parameters, session);
				// Create a field for every grouping expression. Reference grouping columns via these fields.
				if (groupingExpressions[i].IsColumnReference)
				{
					string tableName = ((ColumnReference)groupingExpressions[i].GetFactor()).TableName;
					if (tableName == null) tableName = "";
					fields.Add(new ValueField(tableName, ((ColumnReference)groupingExpressions[i].GetFactor()).ColumnName,
						groupingExpressions[i].Value.Domain.GetNullableDomain(true).CreateDataValue()));
				}
				else
				{
					fields.Add(new ValueField("_Grouping", groupingExpressions[i].SqlText,
						groupingExpressions[i].Value.Domain.GetNullableDomain(true).CreateDataValue()));
				}
			}

			// ... and another for every aggregation function (count, sum, avg, min, max)
			for (int i = 0; i < aggregationFunctions.Count; i++)
			{
				aggregationFunctions[i].Prepare(tableSubExpression.Fields, parameters, session);
				fields.Add(new ValueField("_Aggregate", aggregationFunctions[i].SqlText, aggregationFunctions[i].Value.Domain.CreateDataValue()));
			}

			// Extract aggregation functions from sort items
			AggregateExchangeVisitor aev = new AggregateExchangeVisitor(this);
			if (sortItems != null)
			{
				foreach (SortItem sortItem in sortItems)
				{
					if (sortItem.Expression != null)
						sortItem.Expression.Traverse(aev);
				}

				// Aggregates found only in the sort items need their own fields as well
				for (int i = fields.Count - groupingExpressions.Count; i < aggregationFunctions.Count; i++)
				{
					aggregationFunctions[i].Prepare(tableSubExpression.Fields, parameters, session);
					fields.Add(new ValueField("_Aggregate", aggregationFunctions[i].SqlText, aggregationFunctions[i].Value.Domain.CreateDataValue()));
				}

				// Check whether the sort item is based on a non aggregated grouping expression 
				foreach (Expression groupingExpression in this.GroupingExpressions)
				{
					GroupingReplaceVisitor grv = new GroupingReplaceVisitor(groupingExpression);
					foreach (SortItem sortItem in sortItems)
					{
						if (sortItem.Expression != null)
							sortItem.Expression.Traverse(grv);
					}
				}
			}
		}


		public override void Unprepare()
		{
			// The aggregate list is emptied as well as the fields, so the next Prepare builds
			// aggregate fields only from aggregates added after this call.
			fields.Clear();
			foreach (AggregationFunction function in aggregationFunctions)
				function.Unprepare();
			aggregationFunctions.Clear();

			foreach (Expression expression in groupingExpressions)
				expression.Unprepare();
			tableSubExpression.Unprepare();
		}


		public override void Traverse( ITableExpressionVisitor visitor )
		{
			if (visitor.Perform(this))
				tableSubExpression.Traverse(visitor);
		}


		public override Boolean MoveFirst()
		{
			// eot marks that the sub-expression has no more rows. It is set here for empty input
			// and later by MoveNext once the last group has been read.
			eot = !tableSubExpression.MoveFirst();
			Boolean found = false;

			if (eot)
			{
				// With fakeRow, an empty input still yields one row whose grouping fields are null
				// and whose aggregates hold their reset values.
				if (fakeRow)
				{
					// Create fake empty row
					for (int i = 0; i < groupingExpressions.Count; i++)
						fields[i].SetToDBNull();
					ResetAggregations();
					CopyAggregateValues();
					found = true;
				}
			}
			else
			{
				CalculateGroupings();
				MoveNext();
				found = true;
			}
			return found;
		}


		public override Boolean MoveNext()
		{
			bool result = true;
			if (eot)
			{
				result = false;
			}
			else
			{
				// On entry the sub-expression stands on the group's first row, with its grouping
				// values already calculated, either by MoveFirst or by the previous call's loop.
				CopyGroupingValues();
				ResetAggregations();
				PerformAggregations();

				bool groupChanged = false;
				// The loop stops at the first row whose grouping differs and leaves the
				// sub-expression there for the next call; for example, keys A, A, B give a group
				// of two A rows, then B. If the input ends without a change, eot is set but the
				// finished group is still returned true, and the next call returns false.
				while (tableSubExpression.MoveNext())
				{
					CalculateGroupings();
					if (IsGroupingExpressionDifferent())
					{
						groupChanged = true;
						break;
					}
					CopyGroupingValues();
					PerformAggregations();
				}
				if (!groupChanged)
					eot = true;
			}
			if (result)
				CopyAggregateValues();
			return result;
		}


		public override int ColumnCount
		{
			get { return tableSubExpression.ColumnCount; }
		}


		public override int KeyCount
		{
			get { return 0; }
		}


		public override IEnumerable<Key> Keys
		{
			get
			{
				yield break;
			}
		}


		public override Key PrimaryKey
		{
			get
			{
				return null;
			}
		}


		#region [Private and Protected Methods]
		private void ResetAggregations()
		{
			foreach (AggregationFunction func in aggregationFunctions)
				func.Reset();
		}


		private void PerformAggregations()
		{
			foreach (AggregationFunction func in aggregationFunctions)
				func.Perform();
		}


		private void CalculateGroupings()
		{
			foreach (Expression expression in groupingExpressions)
				expression.Calculate();
		}


		private Boolean IsGroupingExpressionDifferent()
		{
			bool result = false;
			for (int i = 0; i < groupingExpressions.Count; i++)
			{
				// Two nulls count as equal and a null against a value as different. Non-null
				// values compare case-insensitively, so "abc" and "ABC" fall into one group.
				if (fields[i].IsDBNull)
					result = !groupingExpressions[i].Value.IsDBNull;
				else
				{
					if (groupingExpressions[i].Value.IsDBNull)
						result = true;
					else
						result = fields[i].CompareTo(groupingExpressions[i].Value, CompareOptions.CaseInsensitive) != CompareResult.Equal; /* Equals does not compare casewise */
				}
				if (result)
					break;
			}
			return result;
		}


		private void CopyGroupingValues()
		{
			for (int i = 0; i < groupingExpressions.Count; i++)
				fields[i].Assign(groupingExpressions[i].Value, false);
		}


		private void CopyAggregateValues()
		{
			for (int i = 0; i < aggregationFunctions.Count; i++)
			{
				// Each aggregate is calculated before its value is copied into the field after the
				// grouping fields, at index groupingExpressions.Count + i.
				aggregationFunctions[i].Calculate();
				fields[groupingExpressions.Count + i].Assign(aggregationFunctions[i].Value, false);
			}

		}
		#endregion
		#region [Private types]



		class AggregateResetVisitor : IExpressionVisitor
		{
			public bool Perform( object node )
			{
				if (node is AggregationFunction)
					((AggregationFunction)node).Reset();
				return true;
			}
		}


		class AggregatePerformVisitor : IExpressionVisitor
		{
			public bool Perform( object node )
			{
				if (node is AggregationFunction)
					((AggregationFunction)node).Perform();
				return true;
			}
		}
		#endregion

		private TableExpressionNode tableSubExpression;
		private List<Expression> groupingExpressions = new List<Expression>(10);
		private List<AggregationFunction> aggregationFunctions = new List<AggregationFunction>(10); // contains the list of the aggregation functions which are used in the grouping level
		private FieldList fields = new FieldList();
		private Boolean fakeRow;
		private Boolean eot;
	}


	/// <summary>
	/// Replaces aggregation functions inside an expression with references to the grouper's aggregate columns.
	/// </summary>
	internal class AggregateExchangeVisitor : IExpressionVisitor
	{
		public AggregateExchangeVisitor( TableGrouper tableGrouper )
		{
			this.tableGrouper = tableGrouper;
		}


		public Boolean Perform( object node )
		{
			bool result = true;
			// Only a term whose factor is an aggregation function is rewritten. Returning false
			// stops the traversal from descending into the replaced aggregate's argument.
			if (node is Term && ((Term)node).Factor is AggregationFunction)
			{
				AggregationFunction aggregationFunction = (AggregationFunction)((Term)node).Factor;
				((Term)node).SetFactor(new ColumnReference("_Aggregate", aggregationFunction.SqlText));
				tableGrouper.AddAggregate(aggregationFunction);
				result = false;
			}
			return result;
		}

		private TableGrouper tableGrouper;
	}


	internal class GroupingReplaceVisitor : IExpressionVisitor
	{
		public GroupingReplaceVisitor( Expression expression )
		{
			this.expression = expression;
		}


		public Boolean Perform( object node )
		{
			bool result = true;
			// Inner expressions
			if (node is Expression && ((Expression)node).InnerExpression != null && ((Expression)node).SqlText.Equals(expression.SqlText, StringComparison.InvariantCultureIgnoreCase))
			{
				((Expression)node).ConvertToFactor(new ColumnReference("_Grouping", expression.SqlText));
				result = false;
			}
			else if (node is Term && ((Term)node).InnerTerm != null && ((Term)node).SqlText.Equals(expression.SqlText, StringComparison.InvariantCultureIgnoreCase))
			{
				((Term)node).ConvertToFactor(new ColumnReference("_Grouping", expression.SqlText));
				result = false;
			}
			else if (node is Term && ((Term)node).InnerTerm == null && !(((Term)node).Factor is ColumnReference) && ((Term)node).SqlText.Equals(expression.SqlText, StringComparison.InvariantCultureIgnoreCase))
			{
				((Term)node).SetFactor(new ColumnReference("_Grouping", expression.SqlText));
				result = false;
			}
			return result;
		}

		private Expression expression;
	}
}
