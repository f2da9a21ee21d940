/*
 * Implements EXCEPT and INTERSECT over a left and a right table expression, on top of the
 * TableSection base. Each Prepare first prepares the base without a search condition. It then
 * creates a temporary table with one column per mapped left column, and a "sys_Primary" index over
 * the columns that can be indexed. It also creates a row buffer with a RecordField for each
 * column, and then calls CreateCommonTable. The two classes differ in UseLeftRow: the difference
 * keeps left rows not found in the right node, and the intersection keeps those that are found.
 * Without ALL they set mustEnsureResultUniqueness.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Fenviria.TurboDBManaged
{
	internal class TableDifference : TableSection
	{

		public TableDifference(LocalSession database, TableExpressionNode leftNode,
									TableExpressionNode rightNode, bool isFull, List<string> correspondingList)
			: base(database, leftNode, rightNode, isFull, correspondingList)
		{
		}

		public TableDifference(TableDifference source)
			: base(source)
		{
		}

		public override TableExpressionNode Clone()
		{
			return new TableDifference(this);
		}

		public override IEnumerable<Key> Keys
		{
			// yield break gives an empty key sequence.
			get { yield break; }
		}

		public override Key PrimaryKey
		{
			get { throw new Exception("The method or operation is not implemented."); }
		}

		public override string SqlText
		{
			get
			{
				System.Text.StringBuilder result;

				result = new System.Text.StringBuilder();
				result.Append(this.LeftNode.SqlText);
				result.Append(" EXCEPT ");
				// ALL is added only when IsFull is set, as in "a EXCEPT ALL b".
				if (this.IsFull)
				{
					result.Append("ALL ");
				}
				result.Append(this.RightNode.SqlText);
				return result.ToString();
			}
		}

		public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems)
		{
			// The caller's search condition is not passed down, because the base is prepared with
			// null.
			base.Prepare(parameters, null, sortItems);

			ColumnDefinitionList ColDefs = new ColumnDefinitionList();
			IndexVector Primary = new IndexVector();

			for (int i = 0; i < LeftMapping.Length; i++)
			{
				// Column i is named and typed after LeftNode.Fields[LeftMapping[i]], so the result
				// column order follows LeftMapping.
				ColumnDefinition ColumnDef = ColumnDefinition.CreateColumnDefinition(LeftNode.Fields[LeftMapping[i]].Name, LeftNode.Fields[LeftMapping[i]].Domain);
				ColDefs.Add(ColumnDef);

				// Columns whose type Index.CanIndex rejects are left out of the primary index, but
				// they are still part of the table.
				if (Index.CanIndex(ColumnDef.ColumnType))
				{
					Primary.AddLevel((short)i, 0, false);
				}
			}

			resultPseudoTable = this.session.CreateAndOpenTemporaryTable("ExceptResult", ColDefs);
			resultPseudoTable.CreateIndex("sys_Primary", Primary, true);
			this.resultIndex = resultPseudoTable.CreateIndexAccessor(resultPseudoTable.GetIndex("sys_Primary"));

			// Every RecordField is given this same buffer, so one row written into resultRow is
			// seen through all the result fields.
			this.resultRow = new byte[resultPseudoTable.RecordSize];
			for (int i = 0; i < resultPseudoTable.ColumnCount; i++)
			{
				resultFields.Add(new RecordField(resultPseudoTable.Name, resultPseudoTable.ColumnDefinitions[i],
						resultRow, null));
			}

			this.CreateCommonTable(false);
			// Duplicate rows must be removed only when ALL was not given.
			mustEnsureResultUniqueness = !IsFull;
		}

		public override void Unprepare()
		{
			base.Unprepare();
		}

		protected override bool UseLeftRow()
		{
			// A left row is kept only when no matching row exists in the right node.
			return !FindLeftRowInRightNode();
		}

	}

	internal class TableIntersection : TableSection
	{
		public override IEnumerable<Key> Keys
		{
			get { yield break; }
		}

		public override Key PrimaryKey
		{
			// Unlike TableDifference, this class returns null for PrimaryKey instead of throwing.
			get { return null; }
		}

		public override TableExpressionNode Clone()
		{
			return new TableIntersection(this);
		}

		public override string SqlText
		{
			get
			{
				return this.LeftNode.SqlText + " INTERSECT " + this.RightNode.SqlText;
			}
		}

		public TableIntersection(LocalSession database, TableExpressionNode leftNode,
									TableExpressionNode rightNode, bool isFull, List<string> correspondingList)
			: base(database, leftNode, rightNode, isFull, correspondingList)
		{
		}

		public TableIntersection(TableIntersection source)
			: base(source)
		{
		}

		public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems)
		{
			base.Prepare(parameters, null, sortItems);

			ColumnDefinitionList ColDefs = new ColumnDefinitionList();
			IndexVector Primary = new IndexVector();

			for (int i = 0; i < LeftMapping.Length; i++)
			{
				Field Field = LeftNode.Fields[LeftMapping[i]];

				Domain Domain;
				// Unlike TableDifference, link columns are stored as Integer columns, and they
				// keep the nullability of the field's domain.
				if (Field.Domain is LinkDomain)
				{
					Domain = Domain.Domains.GetDomain(TurboDBType.Integer, Field.Domain.Nullable);
				}
				else
				{
					Domain = Field.Domain;
				}

				ColumnDefinition ColumnDef = ColumnDefinition.CreateColumnDefinition(Field.Name, Domain);
				ColDefs.Add(ColumnDef);

				if (Index.CanIndex(ColumnDef.ColumnType))
				{
					Primary.AddLevel((short)i, 0, false);
				}
			}

			resultPseudoTable = this.session.CreateAndOpenTemporaryTable("IntersectionResult", ColDefs);
			resultPseudoTable.CreateIndex("sys_Primary", Primary, true);
			this.resultIndex = resultPseudoTable.CreateIndexAccessor(resultPseudoTable.GetIndex("sys_Primary"));

			this.resultRow = new byte[resultPseudoTable.RecordSize];
			for (int i = 0; i < resultPseudoTable.ColumnCount; i++)
			{
				resultFields.Add(new RecordField(resultPseudoTable.Name, resultPseudoTable.ColumnDefinitions[i],
						resultRow, null));
			}

			this.CreateCommonTable(false);
			mustEnsureResultUniqueness = !IsFull;
		}

		public override void Unprepare()
		{
			base.Unprepare();
		}

		protected override bool UseLeftRow()
		{
			// A left row is kept only when a matching row exists in the right node.
			return this.FindLeftRowInRightNode();
		}

	}

}
