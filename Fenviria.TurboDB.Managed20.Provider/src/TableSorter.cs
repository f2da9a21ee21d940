/*
 * Sorts the rows of a sub-expression by copying them into a temporary table with an index built
 * from the sort items, then reading them back through that index. Prepare resolves each sort item
 * to a column of the temporary table, adding columns for computed expressions and hidden sort
 * fields, and exposes only the original input fields. MoveFirst fills the table on first use.
 * Without sort items, rows and fields pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Implements a decorator for a table expression to sort the table's rows.
	/// </summary>
	internal class TableSorter : TableExpressionNode
	{
		internal TableSorter(LocalSession database, TableExpressionNode tableSubExpression )
			: base(database)
		{
			this.tableSubExpression = tableSubExpression;
			sortItems = new List<SortItem>(10);
		}


		internal TableSorter(TableSorter source) : base(source)
		{
			tableSubExpression = (TableExpressionNode)source.tableSubExpression.Clone();
			sortItems = new List<SortItem>(10);
			foreach (SortItem sortItem in source.sortItems)
				sortItems.Add(sortItem.Clone());
			if (source.intermediateAccess != null)
				intermediateAccess = (TableAccess)source.intermediateAccess.Clone();
		}


		internal void AddSortItem(SortItem sortItem)
		{
			sortItems.Add(sortItem);
		}


		internal void AddSortItem(Expression expression, Boolean descending)
		{
			// An integer literal becomes a column number, so ORDER BY 2 sorts by the second
			// column. A negative column reference flips the direction, so -Price with descending
			// false sorts descending.
			if (expression.IsLiteral && expression.GetFactor().Value.Domain.IsIntegerType)
				sortItems.Add(new SortItem((short)expression.Term.Factor.Value.GetLong(false), descending));
			else if (expression.IsColumnReference)
			{
				ColumnReference reference = (ColumnReference)expression.GetFactor();
				if (reference.Negative) descending = !descending;
				sortItems.Add(new SortItem(reference.TableName, reference.ColumnName, descending));
			}
			else
				sortItems.Add(new SortItem(expression, descending));
		}


		public override TableExpressionNode Clone()
		{
			return new TableSorter(this);
		}


		/// <summary>
		/// Nonstandard SQL text of the table expression.
		/// </summary>
		public override String SqlText
		{
			get
			{
				StringBuilder result = new StringBuilder(tableSubExpression.SqlText + " ORDER BY ");
				// Every item is followed by ", " and the last two characters are removed
				// afterwards. With no items, the text ends in " ORDER BY ".
				if (sortItems.Count > 0)
				{
					foreach (SortItem item in sortItems)
					{
						result.Append(item.SqlText);
						result.Append(", ");
					}
					result.Remove(result.Length - 2, 2);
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


		public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems)
		{
			// This node's own sort items are passed down instead of the argument, so a grouper
			// below can rewrite aggregates and grouping expressions inside them.
			tableSubExpression.Prepare(parameters, null, this.sortItems);

			if (this.sortItems.Count > 0)
			{
				try
				{
					int complexExpressionCount = 0;
					foreach (SortItem sortItem in this.sortItems)
					{
						if (sortItem.Expression != null)
						{
							// Only items that are not column references count as computed, and a
							// second computed item aborts Prepare.
							if (!sortItem.Expression.IsColumnReference)
							{
								complexExpressionCount++;
								if (complexExpressionCount > 1)
									throw new TurboDBException("Only one single calculated sort item is permitted.");
							}
							sortItem.Expression.Prepare(tableSubExpression.Fields, parameters, session);
						}
					}

					// Build field list with one field more for every computed expression
					ColumnDefinitionList columns = new ColumnDefinitionList();
					foreach (Field field in tableSubExpression.Fields)
					{
						ColumnDefinition column = ColumnDefinition.CreateColumnDefinition(columns.AdjustColumnName(field.Name), field.Domain.GetReadOnlyDomain());
						columns.Add(column);
					}
					int inputFieldCount = tableSubExpression.Fields.Count;
					// Create index for sorting
					IndexVector sortVector = new IndexVector();
					foreach (SortItem sortItem in this.sortItems)
					{
						Int16 columnIndex;
						// Column numbers are 1-based, so ORDER BY 2 maps to column index 1. A
						// number above the count of columns defined so far is rejected.
						if (sortItem.ColumnNo > 0)
						{
							if (sortItem.ColumnNo > columns.Count)
								throw new TurboDBException("Column number '{0}' in sort item is invalid.", null, sortItem.ColumnNo);
							columnIndex = (Int16)(sortItem.ColumnNo - 1);
						}
						else if (sortItem.ColumnName != null)
						{
							Field field = null;
							foreach (Field f in tableSubExpression.Fields)
							{
								if (IsReferringField(f, sortItem.TableName, sortItem.ColumnName))
								{
									field = f;
									break;
								}
							}
							if (field == null)
							{
								// AddSortField appends the field to the projection's fields and a
								// matching column is added here, so the index found below lines up
								// with the new column, and MoveFirst copies its value.
								if (tableSubExpression is TableProjection)
								{
									// if the name was not found, maybe the underlying table contains it although it is not part of the underlying 
									// row set (which might be just a projection of the requested table). 
									field = ((TableProjection)tableSubExpression).AddSortField(sortItem.TableName, sortItem.ColumnName);
									columns.Add(ColumnDefinition.CreateColumnDefinition(columns.AdjustColumnName(field.Name),
										field.Domain.GetReadOnlyDomain()));
								}
								else
									throw new TurboDBException("Column '{0}' not found for sorting.", null, sortItem.FullName);
							}
							columnIndex = (Int16)tableSubExpression.Fields.IndexOf(field);
						}
						else if (sortItem.Expression != null && sortItem.Expression.IsColumnReference)
						{
							// Create a reference instead of an expression
							columnIndex = (Int16)tableSubExpression.Fields.IndexOf(((ColumnReference)sortItem.Expression.GetFactor()).Field);
						}
						else if (sortItem.Expression != null)
						{
							// A computed expression gets its own column at the end, named by its
							// SQL text adjusted to be unique and holding a clone of the
							// expression. That column's index becomes the sort level.
							String expressionName = columns.AdjustColumnName(sortItem.Expression.SqlText);
							ColumnDefinition column = ColumnDefinition.CreateColumnDefinition(expressionName,
								sortItem.Expression.Domain.GetReadOnlyDomain());
							column.SetExpression(sortItem.Expression.Clone(), false);
							columnIndex = (Int16)columns.Add(column);
						}
						else
							throw new TurboDBException("Invalid select item '{0}'.", null, sortItem.SqlText);

						// Each item adds one index level in order, so the first sort item is the
						// most significant key.
						sortVector.AddLevel(columnIndex, columns[columnIndex].ColumnType, (Int16)columns[columnIndex].BufferSize, sortItem.Descending);
					}

					// Create intermediate table
					BaseTable intermediateTable = session.CreateAndOpenTemporaryTable("Ordered", columns);
					intermediateTable.CreateIndex("Sorting", sortVector, false);
					intermediateAccess = new TableAccess(session, intermediateTable.Name, null, true);
					intermediateAccess.Prepare(parameters, null, null);
					intermediateAccess.Accessor.SetAccessIndex(intermediateTable.GetIndex("Sorting"));
					// Only the first inputFieldCount columns become visible fields, so the extra
					// columns for hidden or computed sort values never reach the caller.
					fields.Clear();
					for (int i = 0; i < inputFieldCount; i++)
						fields.Add(new RenameField(tableSubExpression.Fields[i].TableName, tableSubExpression.Fields[i].Name, intermediateAccess.Fields[i]));
				}
				catch (Exception e)
				{
					// Any failure, including the checks above, is rewrapped with the full sort
					// expression text. SortExpression is reached here only when at least one item
					// exists, which its trailing-separator removal needs.
					throw new TurboDBException("Cannot sort result set by '{0}'.", e, SortExpression);
				}
			}
			else
			{
				// Copy the input fields
				fields.Clear();
				foreach (Field field in tableSubExpression.Fields)
					fields.Add(field);
			}
		}


		public override void Unprepare()
		{
			fields.Clear();
			if (intermediateAccess != null)
			{
				intermediateAccess.Unprepare();
				intermediateAccess = null;
			}

			foreach (SortItem sortItem in sortItems)
			{
				if (sortItem.Expression != null)
					sortItem.Expression.Unprepare();
			}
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
			// The temporary table is filled only when its accessor finds no first row, which
			// happens on the first MoveFirst. Each input row is appended and posted, then reading
			// restarts through the sort index. Later calls only reposition the accessor, and empty
			// input returns false without touching the table.
			if (success && intermediateAccess != null && !intermediateAccess.Accessor.MoveFirst())
			{
				do
				{
					intermediateAccess.Accessor.AddNew();
					for (int i = 0; i < tableSubExpression.Fields.Count; i++)
						intermediateAccess.Accessor.SetValue(i, tableSubExpression.Fields[i].Value);
					intermediateAccess.Accessor.Post();
				} while (tableSubExpression.MoveNext());
				success = intermediateAccess.MoveFirst();
			}
			return success;
		}


		public override Boolean MoveNext()
		{
			// Without a temporary table, which means there are no sort items, rows come straight
			// from the sub-expression.
			if (intermediateAccess == null)
				return tableSubExpression.MoveNext();
			else
				return intermediateAccess.MoveNext();
		}


		public override int ColumnCount
		{
			get { return fields.Count; }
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

		#region [Private Methods]
		private String SortExpression
		{
			get
			{
				StringBuilder result = new StringBuilder();
				foreach (SortItem item in sortItems)
				{
					result.Append(item.SqlText);
					result.Append(", ");
				}
				result.Remove(result.Length - 2, 2);
				return result.ToString();
			}
		}


		/// <summary>
		/// A field matches by its own scope and name, or, for a RenameField, by its base field's
		/// scope combined with either the base name or the new name. This lets a sort item use the
		/// original or the renamed qualification.
		/// </summary>
		private bool IsReferringField( Field f, string scopeName, string name )
		{
			// For a described table use its scope name
			if (Field.FitsFieldName(scopeName, name, f.TableName, f.Name))
				return true;

			// In the renamed field is named differently, use its original scope and name
			if (f is RenameField)
			{
				Field baseField = ((RenameField)f).BaseField;
				if (Field.FitsFieldName(scopeName, name, baseField.TableName, baseField.Name))
					return true;
				else if (Field.FitsFieldName(scopeName, name, baseField.TableName, f.Name))
					return true;
			}
			return false;
		}
		#endregion

		private List<SortItem> sortItems;
		private TableExpressionNode tableSubExpression;
		private TableAccess intermediateAccess;
		private FieldList fields = new FieldList();
	}
}
