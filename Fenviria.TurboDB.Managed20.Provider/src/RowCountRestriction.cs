/*
 * Wraps a table expression and lets only its first top rows through. Fields, keys, column count,
 * preparation and joker expansion all pass straight to the sub-expression, so only the SQL text
 * and the two move methods behave differently. MoveFirst resets the row counter, so a scan must
 * start with MoveFirst before any MoveNext calls.
 */
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged
{
    internal class RowCountRestriction : TableExpressionNode
    {

        internal RowCountRestriction(LocalSession database, int top, TableExpressionNode tableSubExpression)
            : base(database)
        {
            this.tableSubExpression = tableSubExpression;
            this.top = top;
        }

        internal RowCountRestriction(RowCountRestriction source)
            : base(source)
        {
            // The sub-expression is cloned so the copy owns a separate tree. rowCount is not
            // copied and starts at 0 until MoveFirst runs.
            this.tableSubExpression = source.tableSubExpression.Clone();
            this.top = source.top;
        }

        public void SetTableSubExpression(TableExpressionNode subExpression)
        {
            this.tableSubExpression = subExpression;
        }

        public TableExpressionNode TableSubExpression
        {
            get { return tableSubExpression; }
        }

        public override TableExpressionNode Clone()
        {
            return new RowCountRestriction(this);
        }
        
        public override string SqlText
        {
            get
            {
                string result = tableSubExpression.SqlText;
                if (result.StartsWith("select", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Text that begins with "select" in any case has its first seven characters
                    // replaced. For example, "select a from t" with top 5 becomes "SELECT TOP 5 a
                    // from t". Any other text is returned unchanged, without TOP.
                    result = String.Format("SELECT TOP {0} ", top) + result.Substring(7);
                }
                return result;
            }
        }

        public override FieldList Fields
        {
            get { return tableSubExpression.Fields; }
        }

        public override void ExpandJokers(IEnumerable<SelectElement> selectElements)
        {
            tableSubExpression.ExpandJokers(selectElements);
        }

        public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItem)
        {
            tableSubExpression.Prepare(parameters, searchCondition, sortItem);
        }

        public override void Unprepare()
        {
            tableSubExpression.Unprepare();
        }
        /// <summary>
        /// The visitor sees this node first, and the sub-expression is visited only when Perform
        /// returns true.
        /// </summary>
        public override void Traverse(ITableExpressionVisitor visitor)
        {
            if (visitor.Perform(this))
            {
                tableSubExpression.Traverse(visitor);
            }
        }

        public override bool MoveFirst()
        {
            // The counter restarts on each new scan. After the first row it is 1, so a top of 0 or
            // less yields no rows at all.
            rowCount = 0;
            bool Result = tableSubExpression.MoveFirst();
            if (Result)
            {
                rowCount++;
                Result = (rowCount <= top);
            }

            return Result;
        }

        public override bool MoveNext()
        {
            bool Result = tableSubExpression.MoveNext();
            if (Result)
            {
                rowCount++;
                // With top 3, the fourth row makes rowCount 4, which exceeds 3, so false is
                // returned even though the sub-expression did advance.
                Result = (rowCount <= top);
            }

            return Result;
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
        private int top;
        /// <summary>
        /// Counts the rows fetched since the last MoveFirst, including the current row.
        /// </summary>
        private int rowCount;
    }
}
