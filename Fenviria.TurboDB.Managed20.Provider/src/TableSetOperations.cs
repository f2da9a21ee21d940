/*
 * Runs set operations over two table expressions. A shared base prepares both operands, pairs
 * their columns by position or by a CORRESPONDING name list, and can build a temporary indexed
 * table over the paired columns. The union streams every left row and then every right row, and
 * outside its full variant it uses that index to skip rows already returned. The section base
 * first loads the right side's key values into the index, then returns the left rows that a
 * subclass test accepts and that were not returned before. Prepare must run before iteration, and
 * Unprepare erases the temporary tables and releases their lockers.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
    /// <summary>
    /// Holds both operands, the column pairing computed in Prepare, and the temporary common-table
    /// state that subclasses fill and read.
    /// </summary>
    internal abstract class TableSetOperationNode : TableExpressionNode {

        /// <summary>
        /// A null correspondingList means columns are paired by position. isFull switches off
        /// duplicate removal in both subclasses.
        /// </summary>
        public TableSetOperationNode(LocalSession database, TableExpressionNode leftNode, TableExpressionNode rightNode, bool isFull, List<string> correspondingList)
            : base(database) {
            this.leftNode = leftNode;
            this.rightNode = rightNode;
            this.isFull = isFull;
            this.correspondingList = correspondingList;
        }

        public TableSetOperationNode(TableSetOperationNode source)
            : base(source) {
            // Both operands are cloned and the name list is copied, but mappings and temporary
            // tables are not, so a clone must be prepared before it is iterated.
            leftNode = source.leftNode.Clone();
            rightNode = source.rightNode.Clone();
            isFull = source.isFull;
            correspondingList = source.correspondingList == null ? null : new List<string>(source.correspondingList);
        }

        public override int ColumnCount { get { return Fields.Count; } }

        public override int KeyCount { get { return 0; } }

        /// <summary>
        /// Only the left operand expands the jokers, matching the result columns, which take their
        /// names from the left side.
        /// </summary>
        public override void ExpandJokers(IEnumerable<SelectElement> selectElements) {
            leftNode.ExpandJokers(selectElements);
        }

        public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems) {
            // The operands are prepared with no search condition and no sort items, so neither
            // receives an order or a filter from above.
            leftNode.Prepare(parameters, null, null);
            rightNode.Prepare(parameters, null, null);

            // Without a CORRESPONDING list, columns pair by position; left (a,b) and right (x,y)
            // give both mappings [0,1]. Differing column counts are rejected.
            if (correspondingList == null) {
                if (leftNode.Fields.Count != rightNode.Fields.Count)
                    throw new TurboDBException("Number of columns different on both sides of UNION.");

                leftMapping = new int[leftNode.Fields.Count];
                rightMapping = new int[rightNode.Fields.Count];

                for (int i = 0; i < LeftNode.Fields.Count; i++) {
                    LeftMapping[i] = i;
                    RightMapping[i] = i;
                }
            } else {
                // With a list, each name is looked up on both sides with no scope and its
                // positions are recorded. CORRESPONDING (b) over left (a,b) and right (b,c) gives
                // leftMapping [1] and rightMapping [0]. A name missing on either side fails
                // Prepare.
                leftMapping = new int[correspondingList.Count];
                rightMapping = new int[correspondingList.Count];

                for (int i = 0; i < correspondingList.Count; i++) {
                    int lidx = leftNode.Fields.IndexOf(leftNode.Fields.Find(null, correspondingList[i]));
                    int ridx = rightNode.Fields.IndexOf(rightNode.Fields.Find(null, correspondingList[i]));
                    if (lidx < 0 || ridx < 0)
                        throw new TurboDBException("Column name '{0}' from CORRESPONDING list, does not exist in both arguments.", null, new object[] { correspondingList[i] });
                    leftMapping[i] = lidx;
                    rightMapping[i] = ridx;
                }
            }
        }

        /// <summary>
        /// The operands are released first, then the common table. The index accessor is disposed
        /// before the temporary table is erased, and the table's locker is read before erasing so
        /// it can still be removed from the lock manager.
        /// </summary>
        public override void Unprepare() {
            leftNode.Unprepare();
            rightNode.Unprepare();

            commonFields.Clear();
            commonBlobs = null;
            commonRow = null;
            if (commonIndex != null) {
                commonIndex.Dispose();
                commonIndex = null;
            }
            if (commonPseudoTable != null) {
                ILocker pseudoTableLocker = commonPseudoTable.Locker;
                session.MainCatalog.EraseBaseTable(commonPseudoTable);
                Database.TheDatabase.LockManager.RemoveLocker(pseudoTableLocker);
                commonPseudoTable = null;
            }
        }

        public override void Traverse(ITableExpressionVisitor visitor) {
            leftNode.Traverse(visitor);
            rightNode.Traverse(visitor);
        }

        protected TableExpressionNode LeftNode { get { return leftNode; } }

        protected TableExpressionNode RightNode { get { return rightNode; } }

        protected bool IsFull { get { return isFull; } }

        protected int[] LeftMapping { get { return leftMapping; } }

        protected int[] RightMapping { get { return rightMapping; } }

        /// <summary>
        /// Builds a temporary table with one column per mapped pair, named after the left column
        /// and typed with the super-domain of both sides. A unique index is created over the
        /// indexable columns, and one shared row buffer lets field assignments feed key
        /// computation.
        /// </summary>
        protected void CreateCommonTable(bool uniqueIndex) {
            ColumnDefinitionList columnDefinitions = new ColumnDefinitionList();
            IndexVector indexVector = new IndexVector();
            for (int i = 0; i < LeftMapping.Length; i++) {
                Field lf = LeftNode.Fields[LeftMapping[i]];
                Field rf = RightNode.Fields[RightMapping[i]];
                // A pair with no common super-domain, such as two unrelated types, fails the whole
                // operation.
                Domain superDomain = Domain.GetSuperDomain(lf.Domain, rf.Domain);
                if (superDomain == null)
                    throw new TurboDBException("Cannot merge column '{0}' of type '{1}' with column '{2}' of type '{3}' in UNION/EXCEPT/INTERSECT.", null, new object[] { lf.Name, lf.Domain.SqlText, rf.Name, rf.Domain.SqlText });
                // Foreign keys are defined to cascade... Do not copy FK definitions...
                if (superDomain is LinkDomain) 
                    superDomain = Domain.Domains.GetDomain(TurboDBType.Integer, superDomain.Nullable); 
				ColumnDefinition cDef = ColumnDefinition.CreateColumnDefinition(lf.Name, superDomain);
                columnDefinitions.Add(cDef);
                // Column i becomes index level i. Columns that cannot be indexed are left out of
                // the key, so rows that differ only in them count as equal.
                if (Index.CanIndex(cDef.ColumnType))
                    indexVector.AddLevel((short)i, 0, false); // no problem if, later, no all column types are indexable. It's just not helpful.
            }

            commonPseudoTable = session.CreateAndOpenTemporaryTable("UnionResult", columnDefinitions);
            commonPseudoTable.CreateIndex("sys_Primary", indexVector, true);
            commonIndex = commonPseudoTable.CreateIndexAccessor(commonPseudoTable.GetIndex("sys_Primary"));

            // Every common field is built over this single row buffer and blob array, which
            // CalcIndexValue later reads to form the key.
            commonRow = new byte[commonPseudoTable.RecordSize];
            commonBlobs = new RecordBlob[commonPseudoTable.ColumnCount];
            for (int i = 0; i < commonPseudoTable.ColumnCount; i++)
                commonFields.Add(new RecordField(commonPseudoTable.Name, commonPseudoTable.ColumnDefinitions[i], commonRow, commonBlobs));
        }


        protected FieldList commonFields = new FieldList();
        protected BaseTable commonPseudoTable = null;
        protected IndexAccessor commonIndex = null;
        protected byte[] commonRow = null;
        protected RecordBlob[] commonBlobs = null;
        /// <summary>
        /// Set by subclasses in Prepare. When it is true, rows whose key is already in an index are
        /// skipped.
        /// </summary>
        protected bool mustEnsureResultUniqueness = false;

        private TableExpressionNode leftNode, rightNode;
        private bool isFull;
        private List<string> correspondingList;
        private int[] leftMapping;
        private int[] rightMapping;
    }


    /// <summary>
    /// Returns all left rows and then all right rows through one set of common fields. Without
    /// isFull, each returned key is stored in the common index and later duplicates are skipped.
    /// </summary>
    internal class TableUnion : TableSetOperationNode {

        internal TableUnion(LocalSession database, TableExpressionNode leftNode, TableExpressionNode rightNode, bool isFull, List<string> correspondingList)
            : base(database, leftNode, rightNode, isFull, correspondingList) {
        }

        internal TableUnion(TableUnion source)
            : base(source) {
            currentLeft = source.currentLeft;
        }

        #region TableExpressionNode Members

        public override TableExpressionNode Clone() {
            return new TableUnion(this);
        }

        public override IEnumerable<Key> Keys {
            get {
                yield break;
            }
        }

        public override Key PrimaryKey {
            get {
                return null;
            }
        }
        public override FieldList Fields { get { return commonFields; } }

        /// <summary>
        /// Starts on the left side and falls back to the right when the left is empty. The first
        /// row needs no duplicate check, since the index is still empty, so its key is simply
        /// stored.
        /// </summary>
        public override bool MoveFirst() {
            bool more = LeftNode.MoveFirst();
            currentLeft = true;
            if (!more) {
                more = RightNode.MoveFirst();
                currentLeft = false;
            }
            if (more) {
                AssignRow();
                if (mustEnsureResultUniqueness) {
                    commonPseudoTable.CalcIndexValue(commonRow, 0, commonIndex.Index.Definition, commonIndex.WorkBuffer1);
                    commonIndex.Tree.InsertValue(commonIndex.WorkBuffer1);
                }
            }
            return more;
        }

        public override bool MoveNext() {
            bool more, unique = false;
            // Loops until a row with a new key is found or both sides are exhausted. With distinct
            // left rows 1,2 and right rows 2,3, the right 2 is skipped and 3 is returned. The
            // right side gets MoveFirst only once, at the switch, after which currentLeft stays
            // false.
            do {
                if (currentLeft) {
                    more = LeftNode.MoveNext();
                    if (!more) {
                        more = RightNode.MoveFirst();
                        currentLeft = false;
                    }
                } else {
                    more = RightNode.MoveNext();
                }
                if (more) {
                    AssignRow();
                    if (mustEnsureResultUniqueness) {
                        commonPseudoTable.CalcIndexValue(commonRow, 0, commonIndex.Index.Definition, commonIndex.WorkBuffer1);
                        unique = !commonIndex.Tree.ContainsKey(commonIndex.WorkBuffer1);
                        if (unique)
                            commonIndex.Tree.InsertValue(commonIndex.WorkBuffer1);
                    } else unique = true;
                }
            } while (more && !unique);

            return more;
        }

        public override string SqlText {
            get {
                string leftSql = LeftNode.SqlText;
                string rightSql = RightNode.SqlText;
                // Multi-line operands are indented and UNION goes on its own line. Otherwise the
                // text is "left UNION right" on one line.
                if (leftSql.IsMultipleLines() || rightSql.IsMultipleLines())
                    return leftSql.IndentLines(2) + "\r\nUNION\r\n" + rightSql.IndentLines(2);
                return LeftNode.SqlText + " UNION " + RightNode.SqlText;
            }
        }

        public override void Prepare(IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems) {
            base.Prepare(parameters, null, sortItems);

            // The full variant uses plain value fields of the super-domain and no temporary table.
            // Otherwise the common table supplies both the result fields and the uniqueness index.
            if (IsFull) {
                for (int i = 0; i < LeftMapping.Length; i++) {
                    // do not use CreateField, because we do not need aliasing here, we want an all-is-one table
                    commonFields.Add(new ValueField("", LeftNode.Fields[LeftMapping[i]].Name, Domain.GetSuperDomain(LeftNode.Fields[LeftMapping[i]].Domain, RightNode.Fields[RightMapping[i]].Domain).CreateDataValue()));
                }
                mustEnsureResultUniqueness = false;
            } else {
                CreateCommonTable(true);
                mustEnsureResultUniqueness = true;
            }
        }

        public override void Unprepare() {
            base.Unprepare();
        }
        #endregion

        #region private members
        /// <summary>
        /// Copies the current side's mapped columns into common field i in order, so rows from both
        /// sides land in one column layout.
        /// </summary>
        private void AssignRow() {
            int mapIndex;
            if (currentLeft) {
                for (int i = 0; i < LeftMapping.Length; i++) {
                    mapIndex = LeftMapping[i];
                    commonFields[i].Assign(LeftNode.Fields[mapIndex], false);
                }
            } else {
                for (int i = 0; i < RightMapping.Length; i++) {
                    mapIndex = RightMapping[i];
                    commonFields[i].Assign(RightNode.Fields[mapIndex], false);
                }
            }
        }
        private bool currentLeft;

        #endregion
    }

    /// <summary>
    /// Base for operations that filter left rows against the right side: the right side's keys are
    /// loaded into the common index, and left rows are then tested one by one.
    /// </summary>
    internal abstract class TableSection : TableSetOperationNode {

        public TableSection(LocalSession database, TableExpressionNode leftNode, TableExpressionNode rightNode, bool isFull, List<string> correspondingList)
            : base(database, leftNode, rightNode, isFull, correspondingList) {
        }

        public TableSection(TableSection source)
            : base(source) {
            // Only the uniqueness flag is copied; the result table state starts empty.
            mustEnsureResultUniqueness = source.mustEnsureResultUniqueness;
        }

        public override FieldList Fields { get { return resultFields; } }

        /// <summary>
        /// The result table is released the same way as the common table, and then the base
        /// releases the operands and the common table.
        /// </summary>
        public override void Unprepare() {
            resultFields.Clear();
            resultRow = null;
            if (resultIndex != null) {
                resultIndex.Dispose();
                resultIndex = null;
            }
            if (resultPseudoTable != null) {
                ILocker locker = resultPseudoTable.Locker;
                session.MainCatalog.EraseBaseTable(resultPseudoTable);
                Database.TheDatabase.LockManager.RemoveLocker(locker);
                resultPseudoTable = null;
            }
            base.Unprepare();
        }

        /// <summary>
        /// The whole right side is read once. Only the indexed columns are copied into the common
        /// row before each key is computed and inserted.
        /// </summary>
        public override bool MoveFirst() {
            // fill internal result mask with all results from the right side
            bool more = RightNode.MoveFirst();
            while (more) {
                IndexVector indexVector = (IndexVector)commonIndex.Definition;
                for (int i = 0; i < indexVector.Length; i++) {
                    short colIndex = indexVector[i].ColumnIndex;
                    commonFields[colIndex].Assign(RightNode.Fields[RightMapping[colIndex]], false);
                }
                commonPseudoTable.CalcIndexValue(commonRow, 0, commonIndex.Index.Definition, commonIndex.WorkBuffer1);
                commonIndex.Tree.InsertValue(commonIndex.WorkBuffer1);
                more = RightNode.MoveNext();
            }

            // find first entry from the left side that is to be used and not yet in the result
            more = LeftNode.MoveFirst();
            // A left row is skipped when the subclass rejects it or when it was already returned.
            // UseLeftRow is tested first because FindLeftRowInResult records the row as a side
            // effect, so a rejected row is never recorded.
            while (more && (!UseLeftRow() || FindLeftRowInResult())) {
                more = LeftNode.MoveNext();
            }

            return more;
        }

        public override bool MoveNext() {
            bool more = LeftNode.MoveNext();
            while (more && (!UseLeftRow() || FindLeftRowInResult())) {
                more = LeftNode.MoveNext();
            }
            return more;
        }

        /// <summary>
        /// Decides, for the current left row, whether it belongs in the result.
        /// </summary>
        protected abstract bool UseLeftRow();

        /// <summary>
        /// Always returns false for the full variant or when uniqueness is not enforced, so those
        /// rows are never treated as already present. Otherwise a row not yet present is recorded
        /// in the result index, as it is about to be returned.
        /// </summary>
        protected bool FindLeftRowInResult() {
            // Only the index columns are copied into the result row before its key is computed.
            IndexVector indexVector = (IndexVector)resultIndex.Definition;
            for (int i = 0; i < indexVector.Length; i++) {
                short colIndex = indexVector[i].ColumnIndex;
                resultFields[colIndex].Assign(LeftNode.Fields[LeftMapping[colIndex]], false);
            }
            if (!IsFull && mustEnsureResultUniqueness) {
                resultPseudoTable.CalcIndexValue(resultRow, 0, resultIndex.Index.Definition, resultIndex.WorkBuffer1);
                // A failed insert is taken to mean the key was already present, so the row counts
                // as already returned.
                return !resultIndex.Tree.InsertValue(resultIndex.WorkBuffer1);
            } else
                return false;
        }

        /// <summary>
        /// Tests whether the current left row's indexed columns match any right-side key loaded by
        /// MoveFirst. It overwrites the common row, which the section's output does not use, since
        /// Fields returns resultFields.
        /// </summary>
        protected bool FindLeftRowInRightNode() {
            IndexVector indexVector = (IndexVector)commonIndex.Definition;
            for (int i = 0; i < indexVector.Length; i++) {
                short colIndex = indexVector[i].ColumnIndex;
                // because commonFields and resultFields are different field objects, we must use static assignment here
                commonFields[colIndex].Assign(LeftNode.Fields[LeftMapping[colIndex]], false);
            }
            commonPseudoTable.CalcIndexValue(commonRow, 0, commonIndex.Index.Definition, commonIndex.WorkBuffer1);
            return commonIndex.Tree.ContainsKey(commonIndex.WorkBuffer1);
        }

        /// <summary>
        /// Output side of a section: the fields, table, index and row buffer used to detect left
        /// rows that were already returned.
        /// </summary>
        protected FieldList resultFields = new FieldList();
        protected BaseTable resultPseudoTable = null;
        protected IndexAccessor resultIndex = null;
        protected byte[] resultRow = null;
    }
}
