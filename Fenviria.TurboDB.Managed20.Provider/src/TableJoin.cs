/*
 * Joins two table expressions with nested loops, pairing each left row with each right row. In
 * LeftOuter and BothOuter joins, a left row with no right rows is returned once, with the right
 * columns forced to null through SwitchField. Prepare must run before MoveFirst and MoveNext. It
 * turns a right outer join into a left outer one, wraps the right side in a TableFilter that
 * applies the join condition, and prepares the left side before the right. It then builds the
 * combined field list and key list.
 */
#region Using Directives

using System.Collections.Generic;

using Fenviria.Utilities;

#endregion

namespace Fenviria.TurboDBManaged
{
	internal class TableJoin : TableExpressionNode
	{
		internal TableJoin(LocalSession database, TableExpressionNode leftExpression,
				TableExpressionNode rightExpression, JoinType joinType, SearchCondition joinCondition)
				: base(database)
		{
			fields = new FieldList();
			session = database;
			this.leftExpression = leftExpression;
			this.rightExpression = rightExpression;
			this.joinType = joinType;
			this.joinCondition = joinCondition;
		}

		internal TableJoin(TableJoin tableJoin)
			: base(tableJoin)
		{
			fields = new FieldList();
			this.session = tableJoin.session;
			leftExpression = tableJoin.leftExpression.Clone();
			rightExpression = tableJoin.rightExpression.Clone();
			joinType = tableJoin.joinType;
			// There may be no join condition, for example in a cross join, so the condition is
			// cloned only when one is present.
			if (tableJoin.joinCondition != null)
				joinCondition = tableJoin.joinCondition.Clone();
		}

		public void SetRightReference(TableExpressionNode rightExpression)
		{
			this.rightExpression = rightExpression;
		}

		public void SetJoinCondition(SearchCondition joinCondition)
		{
			this.joinCondition = joinCondition;
		}

		public override TableExpressionNode Clone()
		{
			return new TableJoin(this);
		}
		
		public override string SqlText
		{
			get
			{
				string result;
				string leftString = leftExpression.SqlText;
				// Nested joins are wrapped in parentheses, so a join of a join reads "(a JOIN b)
				// JOIN c".
				if (leftExpression is TableJoin)
					leftString = "(" + leftString + ")";
				string rightString = rightExpression.SqlText;
				if (rightExpression is TableJoin)
					rightString = "(" + rightString + ")";
				// If either side spans several lines, JOIN and ON each go on a line of their own.
				if (leftString.IsMultipleLines() || rightString.IsMultipleLines())
				{
					result = leftString + "\r\nJOIN \r\n" + rightString;
					if (joinCondition != null)
						result = result + "\r\nON " + joinCondition.SqlText;
				}
				else
				{
					result = leftString + " JOIN " + rightString;
					if (joinCondition != null)
						result = result + " ON " + joinCondition.SqlText;
				}

				return result;
			}
		}

		public override FieldList Fields
		{
			get	{ return fields; }
		}

		public override void ExpandJokers(IEnumerable<SelectElement> selectElements)
		{
			leftExpression.ExpandJokers(selectElements);
			rightExpression.ExpandJokers(selectElements);
		}

		public override void Prepare(IFields parameters, SearchCondition searchCondition,
				IList<SortItem> sortItems)
		{
			// Swapping the sides means the iteration code only ever deals with outer joins driven
			// from the left. After the swap, the columns of the original right side come first in
			// the result.
			if (joinType == JoinType.RightOuter)
			{
				TableExpressionNode swap;
				swap = leftExpression;
				leftExpression = rightExpression;
				rightExpression = swap;
				joinType = JoinType.LeftOuter;
			}

			if (joinCondition != null)
				rightExpression = new TableFilter(session, joinCondition, rightExpression);

			// Bind children
			leftExpression.Prepare(parameters, searchCondition, null);
			// The right side is prepared with the parameters plus the left fields in scope, so the
			// join condition can refer to left columns.
			FieldList Scope = FieldList.CreateUnion(parameters, leftExpression.Fields);
			rightExpression.Prepare(Scope, searchCondition, null);

			// Build combined field list in local scope
			fields.Clear();
			foreach (Field Field in leftExpression.Fields)
			{
				// Left fields are added as they are, except AutoInc fields, which are wrapped.
				// Every right field is wrapped because SetRightNull casts each of them to
				// SwitchField.
				if (Field.Domain.BaseType != TurboDBType.AutoInc)
					fields.Add(Field);
				else
					fields.Add(new SwitchField(Field));
			}
			foreach (Field Field in rightExpression.Fields)
				fields.Add(new SwitchField(Field));

			// Create keys
			foreach (Key LeftKey in leftExpression.Keys)
			{
				foreach (Key RightKey in rightExpression.Keys)
				{
					// One key is built for each pair of left and right keys, and it is primary
					// only if both keys are primary. Right column numbers are shifted by the left
					// column count. For example, with 3 left columns, right column 1 becomes
					// column 4.
					Key Key = new Key(LeftKey.IsPrimary && RightKey.IsPrimary);
					foreach (int Column in LeftKey.Columns)
						Key.AddColumn(Column);
					foreach (int Column in RightKey.Columns)
						Key.AddColumn(leftExpression.ColumnCount + Column);
					keys.Add(Key);
				}
			}
		}

		public override void Unprepare()
		{
			// Children are unprepared in the reverse of the order Prepare used.
			fields.Clear();
			if (joinCondition != null)
				joinCondition.Unprepare();
			rightExpression.Unprepare();
			leftExpression.Unprepare();
		}

		public override void Traverse(ITableExpressionVisitor visitor)
		{
			if (visitor.Perform(this))
			{
				leftExpression.Traverse(visitor);
				rightExpression.Traverse(visitor);
			}
		}

		public override bool MoveFirst()
		{
			bool Result = leftExpression.MoveFirst();
			if (Result)
			{
				// Clears any nulling left over from an earlier outer row before the right side is
				// read. In an inner or cross join with no right rows, MoveNext goes on to later
				// left rows.
				SetRightNull(false);
				if (rightExpression.MoveFirst())
					Result = true;
				else if (joinType == JoinType.LeftOuter || joinType == JoinType.BothOuter)
				{
					SetRightNull(true);
					Result = true;
				}
				else
					Result = MoveNext();
			}

			return Result;
		}

		public override bool MoveNext()
		{
			// First tries the next right row for the current left row. When none is left, it
			// advances the left side and restarts the right side. This repeats until a pair is
			// found, an outer join yields a row with null right columns, or the left side runs
			// out.
			bool Result = rightExpression.MoveNext();
			while (!Result && leftExpression.MoveNext())
			{
				SetRightNull(false);
				Result = rightExpression.MoveFirst();
				if (!Result)
				{
					if (joinType == JoinType.LeftOuter || joinType == JoinType.BothOuter)
					{
						SetRightNull(true);
						Result = true;
					}
				}
			}

			return Result;
		}

		public override int ColumnCount
		{
			get { return leftExpression.ColumnCount + rightExpression.ColumnCount; }
		}

		public override int KeyCount
		{
			get { return keys.Count; }
		}

		public override IEnumerable<Key> Keys
		{
			get { return keys; }
		}

		public override Key PrimaryKey
		{
			get
			{
				// Returns the first key flagged as primary, or null when no key is.
				Key Result = null;
				foreach (Key Key in keys)
				{
					if (Key.IsPrimary)
					{
						Result = Key;
						break;
					}
				}
				return Result;
			}
		}

		private void SetRightNull(bool on)
		{
			// In the combined list, the right-side fields start right after the left fields.
			for (int i = leftExpression.Fields.Count; i < fields.Count; i++)
				((SwitchField)fields[i]).ImposeNull = on;
		}

		internal enum JoinType
		{
			Cross,
			Inner,
			LeftOuter,
			RightOuter,
			BothOuter
		}

		private TableExpressionNode			leftExpression;
		private TableExpressionNode			rightExpression;
		/// <summary>
		/// Holds the left fields first and then the right fields. Prepare rebuilds this list.
		/// </summary>
		private readonly FieldList			fields;
		private JoinType					joinType;
		private SearchCondition				joinCondition;
		/// <summary>
		/// Holds the combined keys that Prepare builds, one for each pair of left and right keys.
		/// </summary>
		private readonly KeyDefinitionList	keys = new KeyDefinitionList(10);
	}
}
