using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	// note: keys are not recalculated after column definitions are changed to the left or right of the key.
	internal class TableProjection : TableExpressionNode {
		internal TableProjection(LocalSession database)
			: base(database) {
			selectElements = new List<SelectElement>(20);
			keys = new KeyDefinitionList(10);
		}

		internal TableProjection(TableProjection source)
			: base(source) {
			selectElements = new List<SelectElement>(20);
			foreach (SelectElement se in source.selectElements)
				selectElements.Add(se.Clone());

			fields = source.fields == null ? null : source.fields.Clone();
			isDistinct = source.isDistinct;
			aliasName = source.aliasName;

			keys = new KeyDefinitionList(10);
			foreach (Key key in source.keys)
				keys.Add(key.Clone());

			tableSubExpression = source.tableSubExpression == null ? null : source.tableSubExpression.Clone();
		}

		internal TableProjection(LocalSession database, TableExpressionNode tableSubExpression)
			: base(database) {
			if (tableSubExpression == null)
				throw new System.ArgumentNullException("tableSubExpression");

		   selectElements = new List<SelectElement>(20);
			keys = new KeyDefinitionList(10);
			this.tableSubExpression = tableSubExpression;
		}

		internal void SetDistinct(bool value) {
			isDistinct = value;
		}

		internal void SetAliasName(string aliasName) {
			this.aliasName = aliasName;
		}

		internal void AddSelectElement(string tableName) {
			selectElements.Add(new JokerSelectElement(tableName));
		}

		/// <summary>
		/// Without an explicit alias, a plain column reference is named after its column and
		/// anything else after its SQL text, so the stored name is never null here.
		/// </summary>
		internal void AddSelectElement(string name, Expression expression) {
			if (name == null) {
				if (expression.GetFactor() is ColumnReference)
					name = ((ColumnReference)expression.Term.Factor).ColumnName;
				else
					name = expression.SqlText;
			}
			selectElements.Add(new ExpressionSelectElement(name, expression));
		}

		/// <summary>
		/// The column is looked up in the sub expression, not the select list, so a query can order
		/// by a column it does not select. The field is appended after the select columns. Throws
		/// if the column is not found.
		/// </summary>
		internal Field AddSortField(string scopeName, string columnName) {
			Field f = tableSubExpression.Fields.Find(scopeName, columnName);
			if (f == null)
				throw new System.ArgumentException(string.Format("Column '{0}.{1}' not found.", scopeName, columnName));
			f = new RenameField("", columnName, f);
			fields.Add(f);
			return f;
		}

		internal bool IsDistinct { get { return isDistinct; } }

		/// <summary>
		/// Stops at the first aggregate found; joker elements are skipped.
		/// </summary>
		internal bool ContainsAggregates() {
			bool found = false;
			SearchAggregationVisitor v = new SearchAggregationVisitor();
			foreach (SelectElement e in selectElements) {
				if (e is ExpressionSelectElement) { // jokers don't matter, they don't contain any aggregates
					((ExpressionSelectElement)e).Expression.Traverse(v);
					if (v.found) {
						found = true;
						break;
					}
				}
			}
			return found;
		}

		internal TableExpressionNode SubExpression { get { return tableSubExpression; } }

		#region TableExpressionNode Members

		public override TableExpressionNode Clone() {
			return new TableProjection(this);
		}

		public override string SqlText {
			get {
				System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT ");
				foreach (SelectElement e in selectElements) {
					sql.Append(e.SqlText);
					sql.Append(", ");
				}
				// Drops the trailing ", " from the last element; this assumes at least one select
				// element.
				sql.Remove(sql.Length - 2, 2);

				if (tableSubExpression != null) {
					sql.Append("\r\nFROM ");
                    string s = tableSubExpression.SqlText;
                    if (s.IsMultipleLines()) {
                        sql.Append("\r\n");
                        sql.Append(s.IndentLines(2));
                    } else {
                        sql.Append(s);
                    }
				}

				if (aliasName != null)
                    if (sql.IsMultipleLines()) {
                        sql.IndentLines(2);
                        sql[0] = '(';
                        sql.Append("\r\n) AS ").Append(aliasName);
                    } else {
                        sql.Insert(0, "(").Append(") AS ").Append(aliasName);
                    }

				return sql.ToString();
			}
		}

		public override FieldList Fields { get { return fields; } }

		public void SetTableSubExpression(TableExpressionNode tableSubExpression) {
			this.tableSubExpression = tableSubExpression;
		}

		public void FillColumnDefinitionList(ColumnDefinitionList columnDefinitions) {
		}

		public override void ExpandJokers(IEnumerable<SelectElement> selectElements) {
			throw new System.NotImplementedException("Projections cannot occur within projections.");
		}

		/// <summary>
		/// Order matters: insert or complete the grouper, turn DISTINCT into grouping, prepare the
		/// sub expression with translated sort items, replace grouping expressions, prepare the
		/// elements, build the output fields, rebind the sort items, and finally derive the keys.
		/// </summary>
		public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems) {
			// On check if a grouping node exists in the node hierarchy. If no grouping node has been found
			// and group by is necessary, a grouping node has to be inserted into the node hierarchy.
			TableGrouper grouper = FindTableGrouper(tableSubExpression);

			// if query contains grouping, make sure that table expression contains a grouper
			// if query contains aggregates, split up into grouper "inside" (aggregation arguments) and
			//                                "outside" (aggregation result)
			if (ContainsAggregates()) {
				// Aggregates without GROUP BY insert a grouper with no grouping expressions, so
				// the whole input forms a single group.
				if (grouper == null) {
					grouper = new TableGrouper(session, tableSubExpression, new List<Expression>(), true);
					tableSubExpression = grouper;
				}
				AggregateExchangeVisitor v = new AggregateExchangeVisitor(grouper);
				foreach (SelectElement se in selectElements) {
					if (se is ExpressionSelectElement)
						((ExpressionSelectElement)se).Expression.Traverse(v);
				}
			}

			// if query is distinct and grouping is still open, turn it into grouping on all selected columns
			if (isDistinct && grouper == null) {
				isDistinct = false; // avoid recursion (!)
				try {
					// The recursive pass gets a copy of the sort items so it does not change the
					// caller's list, and it gets no search condition.
					List<SortItem> sortItemsClone = sortItems == null ? null : new List<SortItem>(sortItems);
					Prepare(parameters, null, sortItemsClone);
					// If the result prepared so far already has a key, its rows are distinct and
					// no grouper is needed. Otherwise the query groups on every selected column,
					// with jokers expanded into their actual column names.
					if (keys.Count <= 0) {
						tableSubExpression.ExpandJokers(selectElements);
						var selectedExpressions = new List<Expression>();
						foreach (SelectElement se in selectElements) {
							if (se is ExpressionSelectElement)
								selectedExpressions.Add(((ExpressionSelectElement)se).Expression.Clone());
							else {
								foreach (JokerSelectElement.CompleteName columnName in ((JokerSelectElement)se).ActualNames)
									selectedExpressions.Add(Expression.CreateColumnReferenceExpression(columnName.scopeName, columnName.columnName, false));
							}
						}
						grouper = new TableGrouper(session, tableSubExpression, selectedExpressions, false);
						tableSubExpression = grouper;
					}
				} finally {
					// Restored in finally, so the flag survives even if the nested Prepare throws.
					isDistinct = true;
				}
			}

			if (tableSubExpression != null) {
				// re-create table sort items
				// note: SortItem lacks a clone method, therefore we have to create everything new
				List<SortItem> tableSortItems = null;
				if (sortItems != null) {
					tableSortItems = new List<SortItem>(sortItems.Count);
					foreach (SortItem sortItem in sortItems) {
						SortItem tableSortItem = sortItem; // in correct case it equals this item
						// A positional sort item (ORDER BY 2) cannot be passed down, so the sort
						// items are not handed to the table below at all.
						if (sortItem.ColumnNo > 0) {
							tableSortItems = null; // no sorting indexes allowed in nested query; no optimization possible
							break;
						}
						if (sortItem.ColumnName != null) {
							foreach (SelectElement se in selectElements) {
								// A sort name that matches a select alias, ignoring case, is
								// translated into the underlying column or a cloned expression so
								// the sub expression can sort by it. A later matching element
								// overrides an earlier one.
								if (se is ExpressionSelectElement && sortItem.ColumnName.Equals(((ExpressionSelectElement)se).EffectiveName, System.StringComparison.OrdinalIgnoreCase)) {
									ExpressionSelectElement ese = (ExpressionSelectElement)se;
									if (ese.Expression.IsColumnReference)
										tableSortItem = new SortItem(ese.Expression.GetColumnReference().TableName, ese.Expression.GetColumnReference().ColumnName, sortItem.Descending);
									else
										tableSortItem = new SortItem(((ExpressionSelectElement)se).Expression.Clone(), sortItem.Descending);
								}
							}
						} else {
							if (sortItem.Expression == null)
								throw new TurboDBException("Invalid sort item '{0}'.", null, new object[] { sortItem.SqlText });
						}
						tableSortItems.Add(tableSortItem);
					}
				}
				// A condition on the projection's output is not handed down: it names output
				// columns, which the tables below may use for other columns.
				tableSubExpression.Prepare(parameters, null, tableSortItems);
				// check whether all sortitems could be used by the table below
				// (e.g. when that table is a union)
				if (tableSortItems != null && tableSortItems.Count == 0) {
					// An empty list after Prepare means the table below used up all sort items, so
					// none are left to apply at this level.
					sortItems.Clear();
				}
			}

			// Select expressions that equal a grouping expression are rewritten to read the
			// grouper's result.
			if (grouper != null) {
				foreach (Expression ge in grouper.GroupingExpressions) {
					GroupingReplaceVisitor v = new GroupingReplaceVisitor(ge);
					foreach (SelectElement se in selectElements) {
						if (se is ExpressionSelectElement)
							((ExpressionSelectElement)se).Expression.Traverse(v);
					}
				}
			}

			// Without FROM, elements are prepared against an empty field list.
			FieldList fields = tableSubExpression == null ? new FieldList() : tableSubExpression.Fields;
			foreach (SelectElement se in selectElements) {
				try {
					se.Prepare(fields, parameters, session);
				} catch (System.Exception ex) {
					string message = string.Format("The select element '{0}' is invalid.", se.SqlText);
					// Preparing fails under grouping usually because a column is neither
					// aggregated nor grouped.
					if (grouper != null)
						message += " (Check whether it appears in the GROUP BY clause.)";
					throw new TurboDBException(message, ex);
				}
			}
			this.fields = new FieldList();
			foreach (SelectElement se in selectElements)
				se.CreateFields(this.fields, fields, parameters, aliasName);

			// find base fields in sort items and create field replacements for stripped fields
			if (sortItems != null && sortItems.Count > 0) {
				TransformUpVisitor v = new TransformUpVisitor(this.fields);
				for (int i = 0; i < sortItems.Count; i++) {
					if (sortItems[i].Expression != null) {
						sortItems[i].Expression.Traverse(v);
						// A sort item that reads a grouper's column the select list does not hold (an
						// aggregate only sorted by) is handed on by name, so that the sorter adds it
						// as it adds any column that is not selected.
						ColumnReference reference = sortItems[i].Expression.IsColumnReference ? sortItems[i].Expression.GetColumnReference() : null;
						if (reference != null && this.fields.Find(reference.TableName, reference.ColumnName) == null)
							sortItems[i] = new SortItem(reference.TableName, reference.ColumnName, sortItems[i].Descending);
					}
				}
			}

			DetermineKeys();
		}

		public override void Unprepare() {
			if (fields != null) {
				fields.Clear();
				fields = null;
			}
			foreach (SelectElement se in selectElements)
				se.Unprepare();
			keys.Clear();

			if (tableSubExpression != null)
				tableSubExpression.Unprepare();
		}

		public override void Traverse(ITableExpressionVisitor visitor) {
			if (visitor.Perform(this) && tableSubExpression != null)
				tableSubExpression.Traverse(visitor);
		}

		public override bool MoveFirst() {
			bool ret;
			if (tableSubExpression == null)
				ret = true;
			else
				ret = tableSubExpression.MoveFirst();
			return ret;
		}

		public override bool MoveNext() {
			bool ret;
			if (tableSubExpression == null)
				ret = false;
			else
				ret = tableSubExpression.MoveNext();
			return ret;
		}

		public override int ColumnCount { get { return fields.Count; } }

		public override int KeyCount { get { return keys.Count; } }

		public override IEnumerable<Key> Keys {
			get {
				return keys;
			}
		}

		public override Key PrimaryKey { get { return keys.FindPrimaryKey(); } }
		#endregion


		#region private members
		private class SearchAggregationVisitor : IExpressionVisitor {
			public bool found = false;
			public bool Perform(object node) {
				if (found)
					return false;
				if (node is AggregationFunction)
					found = true;
				return !found;
			}
		}

		// it is difficult (but possible) to find out whether a key is an actual key or not
		// therefore go the easy way
		private void DetermineKeys() {
			keys.Clear();
			if (tableSubExpression != null) {
				foreach (Key key in tableSubExpression.Keys) {
					bool[] foundKeyColumns = new bool[key.ColumnCount];
					// search for key columns in result
					Key resultKey = new Key(key.IsPrimary);
					foreach (Field field in fields) {
						int keyColumn = tableSubExpression.Fields.IndexOf(field);
						if (keyColumn < 0 && field is RenameField)
							keyColumn = tableSubExpression.Fields.IndexOf(((RenameField)field).BaseField);
						if (keyColumn < 0 && field is CalculatedField) {
							Expression calcField = ((CalculatedField)field).Expression;
							if (calcField.IsColumnReference)
								keyColumn = (short)tableSubExpression.Fields.IndexOf(calcField.GetColumnReference().Field);
							else
								keyColumn = -1;
						}
						int keyColumnIndex = key.FindColumnIndex(keyColumn);
						if (keyColumnIndex >= 0) {
							foundKeyColumns[keyColumnIndex] = true;
							resultKey.AddColumn(Fields.IndexOf(field));
						}
					}
					foreach (bool found in foundKeyColumns) {
						if (!found)
							resultKey = null;
					}
					if (resultKey != null)
						keys.Add(resultKey);
				}
			} else {
				var everything = new Key(true);
				for (int col = 0; col < fields.Count; col++)
					everything.AddColumn(col);
				keys.Add(everything);
			}
		}

		private int FindColumnForBaseColumn(int columnIndex) {
			int foundColumnIndex = fields.IndexOf(tableSubExpression.Fields[columnIndex]);
			if (foundColumnIndex < 0) {
				for (int i = 0; i < fields.Count; i++) {
					if (fields[i] is RenameField && ((RenameField)fields[i]).BaseTableName.IsTdbIdentifierEqual(tableSubExpression.Fields[columnIndex].TableName)
						&& ((RenameField)fields[i]).BaseName.IsTdbIdentifierEqual(tableSubExpression.Fields[columnIndex].Name)) {
						foundColumnIndex = i;
						break;
					}
				}
			}
			return foundColumnIndex;
		}

		private List<SelectElement> selectElements;
		private bool isDistinct;
		/// <summary>
		/// DetermineKeys adds one key in the no-FROM case; with a sub expression the list can be
		/// empty.
		/// </summary>
		private KeyDefinitionList keys; // optimization: always contains at least one key
		private FieldList fields;

		private TableExpressionNode tableSubExpression;
		private string aliasName;
		#endregion
	}
}
