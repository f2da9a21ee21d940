/*
 * Holds one ORDER BY entry in one of three forms, chosen by the constructor: a possibly qualified
 * column name, a 1-based column number, or a computed expression, each with a descending flag.
 * TableSorter reads whichever form is set to pick the sort column.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal class SortItem
	{
		internal SortItem( string tableName, string columnName, bool descending)
		{
			this.tableName = tableName;
			this.columnName = columnName;
			this.descending = descending;
		}


		internal SortItem( short columnNo, bool descending )
		{
			this.columnNo = columnNo;
			this.descending = descending;
		}


		internal SortItem( Expression expression, bool descending )
		{
			this.expression = expression;
			this.descending = descending;
		}


		internal SortItem( SortItem source )
		{
			this.tableName = source.tableName;
			this.columnName = source.columnName;
			this.columnNo = source.columnNo;
			this.descending = source.descending;
			// The expression is cloned, so preparing or rewriting the copy leaves the source
			// item's expression untouched.
			if (source.expression != null)
				this.expression = (Expression) source.expression.Clone();
		}


		internal SortItem Clone()
		{
			return new SortItem(this);
		}


		internal string SqlText
		{
			get
			{
				String result;

				// The column name wins over the expression, and the expression wins over the
				// number. The table prefix is left out here, so a descending "T.Price" yields
				// "Price DESC", while FullName keeps the prefix.
				if (columnName != null)
					result = columnName;
				else if (expression != null)
					result = expression.SqlText;
				else
					result = columnNo.ToString();

				if (descending)
					result += " DESC";
				
				return result;
			}
		}

		internal string TableName
		{
			get { return tableName; }
		}


		internal string ColumnName
		{
			get { return columnName; }
		}


		internal string FullName
		{
			get	
			{ 
				if (tableName != null)
					return String.Format("{0}.{1}", tableName, columnName );
				else
					return columnName;
			}
		}


		internal short ColumnNo
		{
			get { return columnNo; }
		}


		internal Expression Expression
		{
			get { return expression; }
		}


		internal bool Descending
		{
			get { return descending; }
		}


		/// <summary>
		/// A value above zero makes TableSorter treat the item as positional.
		/// </summary>
		internal void SetColumnNo( short columnNo )
		{
			this.columnNo = columnNo;
		}

		private string tableName;
		private string columnName;
		private short columnNo;
		private Expression expression;
		private bool descending;
	}
}
