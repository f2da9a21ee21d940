using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Fenviria.Utilities;
using System.Collections;

#if !PocketPC
using System.Security.Cryptography;
#endif

#if PocketPC
using DotNetCeFix;
#endif

using TurboDBHandle = System.UInt32;

namespace Fenviria.TurboDBManaged
{
	// All class definitions of TurboDB

	// Fundamental types

	#region Fields

	#region RecordField

	internal class RecordField : Field
	{

		// Constructor
		internal RecordField( string tableName, ColumnDefinition columnDefinition, byte[] record, RecordBlob[] blobs ) {
			this.tableName = tableName;
			this.columnDefinition = columnDefinition;
			this.record = record;
			this.blobs = blobs;
		}


		internal RecordField( RecordField source )
			: base() {
			this.tableName = source.tableName;
			this.columnDefinition = source.columnDefinition;
			this.record = null;
			this.blobs = null;
		}


		internal void SetBuffer( byte[] record, RecordBlob[] blobs ) {
			this.record = record;
			this.blobs = blobs;
		}




		internal override Field Clone() {
			return new RecordField( this );
		}


		internal override string TableName {
			get { return tableName; }
		}


		internal override string Name {
			get { return columnDefinition.Name; }
		}


		internal event RecordNeededEvent RecordNeeded;


		internal event BlobNeededEvent BlobNeeded;


		internal event IndicationNeededEvent IndicationNeeded;



		internal ColumnDefinition ColumnDefinition {
			get { return columnDefinition; }
		}


		// Attributes
		private string tableName;
		private ColumnDefinition columnDefinition;
		private byte[] record;
		private RecordBlob[] blobs;


		#region Field Overrides


		public override Domain Domain {
			get { return columnDefinition.Domain; }
		}


		public override bool IsReadOnly {
			get { return columnDefinition.IsReadOnly; }
		}


		public override bool IsDBNull {
			get {
				if ( columnDefinition.Domain.Nullable ) {
					OnRecordNeeded();
					if ( columnDefinition.HasUndefFlag )
						return ( Buffers.GetByte( record, columnDefinition.BufferPos + columnDefinition.BufferSize - 1 ) == 0 );
					switch ( columnDefinition.Domain.BaseType ) {
						case TurboDBType.Memo:
						case TurboDBType.Link:
						case TurboDBType.Blob:
						case TurboDBType.WideMemo:
							return ( Buffers.GetInt32( record, columnDefinition.BufferPos ) == 0 );
						case TurboDBType.Date:
							return ( Buffers.GetInt32( record, columnDefinition.BufferPos ) == 0 );
						case TurboDBType.DateTime:
							return ( Buffers.GetInt32( record, columnDefinition.BufferPos ) == 0 );
						case TurboDBType.Enum:
							return ( Buffers.GetByte( record, columnDefinition.BufferPos ) == 0 );
						case TurboDBType.Relation:
							return true;
						default:
							return true;
					}
				}
				return false;
			}
		}

		public override long GetLong( bool cast ) {
			OnRecordNeeded();
			switch ( Domain.BaseType ) {
				case TurboDBType.Byte: return Buffers.GetByte( record, columnDefinition.BufferPos );
				case TurboDBType.Boolean: return Buffers.GetByte( record, columnDefinition.BufferPos );
				case TurboDBType.SmallInt: return Buffers.GetInt16( record, columnDefinition.BufferPos );
				case TurboDBType.AutoInc: return Buffers.GetInt32( record, columnDefinition.BufferPos );
				case TurboDBType.Link: return Buffers.GetInt32( record, columnDefinition.BufferPos );
				case TurboDBType.Enum: return Buffers.GetByte( record, columnDefinition.BufferPos );
				case TurboDBType.Integer: return Buffers.GetInt32( record, columnDefinition.BufferPos );
				case TurboDBType.LargeInt: return Buffers.GetInt64( record, columnDefinition.BufferPos );
				case TurboDBType.Float: return (long)Buffers.GetDouble( record, columnDefinition.BufferPos );
				default: return base.GetLong( cast );
			}
		}

		public override string GetString( bool cast ) {
			OnRecordNeeded();
			if ( columnDefinition.Domain.BaseType == TurboDBType.Memo || columnDefinition.Domain.BaseType == TurboDBType.WideMemo ) {
				OnBlobNeeded( columnDefinition.ColumnIndex );
				return blobs[columnDefinition.ColumnIndex].memo.ToString();
			} else if ( columnDefinition.Domain is Fenviria.TurboDBManaged.EnumDomain ) {
				return ( (EnumDomain)columnDefinition.Domain ).GetEnumString( (int)GetLong( false ) );
			} else if ( columnDefinition.Domain.BaseType == TurboDBType.Link ) {
				string indication;
				this.OnIndicationNeeded( columnDefinition.ColumnIndex, out indication );
				return indication;
			} else if ( columnDefinition.Domain is Fenviria.TurboDBManaged.StringDomain ) {
				return (string)Table.GetRecordValue( record, columnDefinition );
			} else
				return base.GetString( cast );
		}

		public override double GetDouble( bool cast ) {
			OnRecordNeeded();
			switch ( Domain.BaseType ) {
				case TurboDBType.Float: {
						return Buffers.GetDouble( record, columnDefinition.BufferPos );
					}
				default: return base.GetDouble( cast );
			}
		}

		public override DateTime GetDateTime( bool cast ) {
			OnRecordNeeded();
			return (DateTime)Table.GetRecordValue( record, columnDefinition );
		}

		public override Guid GetGuid( bool cast ) {
			OnRecordNeeded();
			return Buffers.GetGuid( record, columnDefinition.BufferPos );
		}

		public override Blob GetBits( bool cast ) {
			OnBlobNeeded( columnDefinition.ColumnIndex );
			return blobs[columnDefinition.ColumnIndex].blob;
		}


		public override void SetToDBNull() {
			OnRecordNeeded();
			Table.SetRecordDBNull( record, columnDefinition );
			switch ( Domain.BaseType ) {
				case TurboDBType.Memo:
				case TurboDBType.WideMemo:
					if ( blobs[columnDefinition.ColumnIndex].memo != null )
                        blobs[columnDefinition.ColumnIndex].memo.Length = 0;
					Buffers.SetInt32( record, columnDefinition.BufferPos, 0 );
					break;
				case TurboDBType.Blob:
					if ( blobs[columnDefinition.ColumnIndex].blob != null )
						blobs[columnDefinition.ColumnIndex].blob.Clear();
					Buffers.SetInt32( record, columnDefinition.BufferPos, 0 );
					break;
			}
		}

		public override void SetLong( long value, bool cast ) {
			OnRecordNeeded();
			if ( Domain is IntegerDomain ) {
				( (IntegerDomain)Domain ).CheckInteger( value );
				Table.SetRecordValue( record, columnDefinition, value );
			} else if ( Domain is LinkDomain ) {
				Table.SetRecordValue( record, columnDefinition, value );
			} else
				base.SetLong( value, cast );
		}

		public override void SetString( string value, bool cast ) {
			OnRecordNeeded();
			if ( cast ) {
				base.SetString( value, cast );
				return;
			}
			if ( Domain.IsTextDomain ) {
				switch ( Domain.BaseType ) {
					case TurboDBType.Memo:
					case TurboDBType.WideMemo:
						if ( blobs[columnDefinition.ColumnIndex].memo == null )
							blobs[columnDefinition.ColumnIndex].memo = new StringBuilder();
						blobs[columnDefinition.ColumnIndex].memo.Length = 0;
						if ( !Convert.IsDBNull( value ) ) {
							blobs[columnDefinition.ColumnIndex].memo.Append( value );
							Buffers.SetInt32( record, columnDefinition.BufferPos, -1 );
						}
						break;
					default:
						Table.SetRecordValue( record, columnDefinition, value );
						break;
				}
			} else
				base.SetString( value, false );
		}

		public override void SetDouble( double value, bool cast ) {
			OnRecordNeeded();
			Table.SetRecordValue( record, columnDefinition, value );
		}

		public override void SetDateTime( DateTime value, bool cast ) {
			OnRecordNeeded();
			Table.SetRecordValue( record, columnDefinition, value );
		}

		public override void SetGuid( Guid value, bool cast ) {
			OnRecordNeeded();
			Table.SetRecordValue( record, columnDefinition, value );
		}

		public override void SetBits( Blob value, bool cast ) {
			OnRecordNeeded();
			if ( blobs[columnDefinition.ColumnIndex].blob == null )
				blobs[columnDefinition.ColumnIndex].blob = new Blob();
			blobs[columnDefinition.ColumnIndex].blob.Clear();
			if ( !Convert.IsDBNull( value ) ) {
				blobs[columnDefinition.ColumnIndex].blob.Append( value.Data, 0, value.Length );
				Buffers.SetInt32( record, columnDefinition.BufferPos, -1 );
			}
		}
		#endregion


		// Event stuff
		private void OnRecordNeeded() {
			if ( RecordNeeded != null )
				RecordNeeded();
		}

		private void OnBlobNeeded( int columnIndex ) {
			if ( BlobNeeded != null )
				BlobNeeded( columnIndex );
		}

		private void OnIndicationNeeded( int columnIndex, out string indication ) {
			if ( IndicationNeeded != null )
				this.IndicationNeeded( columnIndex, out indication );
			else
				indication = null;
		}



	}

	#endregion
	#endregion

	#region TableExpressionNode

	#region FindGrouperVisitor
	internal class FindGrouperVisitor : ITableExpressionVisitor
	{
		public TableGrouper tableGrouper;

		public bool Perform( TableExpressionNode tableExpression ) {
			bool result = true;
			if ( tableExpression is TableProjection ) {
				result = false;
			} else if ( tableExpression is TableGrouper ) {
				tableGrouper = (TableGrouper)tableExpression;
				result = false;
			}
			return result;
		}
	}
	#endregion

	/// <summary>
	/// Represents a node of a sql table expression.
	///
	/// This is an abstract class. It is the common base class for the nodes of
	/// a sql table expression.
	/// 
	/// Nodes forming the table expression:
	/// 
	/// SELECT T1.COL1 [, T1.COL2, T1.COL3... |, T1.*]
    ///   FROM T1
	///   WHERE COL1 = $P1, COL2 = #P2, COL3=*P3..*/
	/// UNION SELECT ...
    ///   FROM ...
    ///   WHERE...
	/// UNION SELECT ...
    ///   FROM ...
    ///   WHERE...
    /// ORDER BY C1 ASC, C2 DESC...
	/// </summary>
	internal abstract class TableExpressionNode : ICursor, ITable, IDisposable
	{
		/// <summary>
		/// The number of columns of this table.
		/// </summary>
		public abstract int ColumnCount { get; }

		/// <summary>
		/// The number of keys defined for this table.
		/// </summary>
		public abstract int KeyCount { get; }

		/// <summary>
		/// An enumerable collection for the keys defined for this table.
		/// </summary>
		public abstract IEnumerable<Key> Keys { get; }

		/// <summary>
		/// The primary key for this table.
		/// </summary>
		public abstract Key PrimaryKey { get; }

		/// <summary>
		/// The fields defined for this table.
		/// </summary>
		public abstract FieldList Fields { get; }


		/// <summary>
		/// Moves the cursors associated with the table to the first record which fits the filter expression.
		/// </summary>
		public abstract bool MoveFirst();


		/// <summary>
		/// Moves the cursors associated with the table to the next record which fits the filter expression.
		/// </summary>
		public abstract bool MoveNext();


		/// <summary>
		/// Clones the node.
		/// </summary>
		public abstract TableExpressionNode Clone();


		/// <summary>
		/// Returns the SQL text corresponding to the TableExpressionNode.
		/// </summary>
		public abstract string SqlText {
			get;
		}

		/// <summary>
		/// Replaces jokers (the '*' in SELECT *) with the fields defined for this table
		/// </summary>
		public abstract void ExpandJokers( IEnumerable<SelectElement> selectElements );

		/// <summary>
		/// Performs necessary preparations to processes the table expression.
		/// </summary>
		/// <param name="parameters">Parameters available to the filter expression.</param>
		/// <param name="searchCondition">Search condition to be applied, if any.</param>
		/// <param name="sortItems">Requested sort order, if any.</param>
		public abstract void Prepare( IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems );

		/// <summary>
		/// Cleans up all associated cursors.
		/// </summary>
		public abstract void Unprepare();


		public abstract void Traverse( ITableExpressionVisitor visitor );



		#region IDisposable Members
		public virtual void Dispose() {
			this.Unprepare();
		}
		#endregion

		#region Constructor & co

		public TableExpressionNode( LocalSession session ) {
			this.session = session;
		}

		public TableExpressionNode( TableExpressionNode source ) {
			session = source.session;
		}

		#endregion Constructor & co


		#region Local Helper Methods

		protected TableGrouper FindTableGrouper( TableExpressionNode startNode ) {
			if ( startNode == null )
				return null;
			FindGrouperVisitor fgv = new FindGrouperVisitor();
			startNode.Traverse( fgv );
			return fgv.tableGrouper;
		}


		// Try to replace field name with the renamed column name
		protected static bool ReplaceFieldName( Term term, RenameField renameField ) {
			bool result;
			ColumnReference columnReference = ( (ColumnReference)term.Factor );
			if ( Field.FitsFieldName( columnReference.TableName, columnReference.ColumnName, renameField.BaseTableName, renameField.BaseName ) ) {
				term.SetFactor( new ColumnReference( renameField.TableName, renameField.Name ) );
				result = true;
			} else
				result = false;
			return result;
		}
		protected static bool ReplaceExpression( Expression expression, CalculatedField calcField ) {
			bool result;
			if ( expression.IsSame( calcField.Expression ) ) {
				expression.ConvertToFactor( new ColumnReference( calcField.TableName, calcField.Name ) );
				result = true;
			} else
				result = false;
			return result;
		}
		protected static bool ReplaceTerm( Term term, CalculatedField calcField ) {
			bool result;
			if ( calcField.Expression.InnerExpression == null && term.IsSame( calcField.Expression.Term ) ) {
				term.ConvertToFactor( new ColumnReference( calcField.TableName, calcField.Name ) );
				result = true;
			} else
				result = false;
			return result;
		}
		protected static bool ReplaceTermFactor( Term term, CalculatedField calcField ) {
			bool result;
			if ( calcField.Expression.IsFactor && term.Factor.IsSame( calcField.Expression.GetFactor() ) ) {
				term.ConvertToFactor( new ColumnReference( calcField.TableName, calcField.Name ) );
				result = true;
			} else
				result = false;
			return result;
		}




		// Transform
		protected class TransformUpVisitor : IExpressionVisitor
		{
			public TransformUpVisitor( IEnumerable<Field> fields ) { this.fields = fields; }

			public bool Perform( object node ) {
				bool result = true;
				foreach ( Field field in fields ) {
					if ( field is RecordField || field is ValueField )
						continue;
					else if ( field is RenameField ) {
						if ( node is Term && ( ( (Term)node ).Factor is ColumnReference ) ) {
							result = !ReplaceFieldName( (Term)node, (RenameField)field );
						}
					} else if ( field is CalculatedField ) {
						if ( node is Expression ) {
							if ( ( (CalculatedField)field ).Expression.InnerExpression != null ) {
								result = !ReplaceExpression( (Expression)node, (CalculatedField)field );
							}
						} else if ( node is Term ) {
							if ( ( (CalculatedField)field ).Expression.IsFactor ) {
								result = !ReplaceTermFactor( (Term)node, (CalculatedField)field );
							} else if ( ( (CalculatedField)field ).Expression.Term.InnerTerm != null ) {
								result = !ReplaceTerm( (Term)node, (CalculatedField)field );
							}
						} else if ( !( node is Factor ) ) {
							throw new TurboDBException( "TransformUpVisitor not compatible with expression nodes of type '{0}'.", null, node.GetType().Name );
						}
					} else
						throw new TurboDBException( "TransformUpVisitor not compatible with field of type '{0}'.", null, field.GetType().Name );
				}
				return result;
			}

			private IEnumerable<Field> fields;
		}

		protected class TransformDownVisitor : IExpressionVisitor
		{
			public TransformDownVisitor( IEnumerable<Field> fields ) { this.fields = fields; }

			public bool Perform( object node ) {
				return true;
			}
			private IEnumerable<Field> fields;
		}
		#endregion

		protected LocalSession session;
	}

	#endregion

	#region SubselectComparison

	internal class SubselectComparison : Comparison
	{
		internal SubselectComparison( bool negated, Expression leftExpression, ComparisonOperator comparisonOperator, Quantifier quantifier, TableExpressionNode tableExpression )
			: base( negated, leftExpression, comparisonOperator ) {
			this.quantifier = quantifier;
			this.subselectExpression = tableExpression;
		}

		internal SubselectComparison( SubselectComparison source )
			: base( source ) {
			quantifier = source.quantifier;
			subselectExpression = source.subselectExpression.Clone();
		}


		internal override BooleanFactor Clone() {
			return new SubselectComparison( this );
		}


		internal override string SqlText {
			get {
				string result = "";
				if ( Negated )
					result = result + "NOT ";
				if ( ComparisonOperator == ComparisonOperator.Exists )
					result = result + "EXISTS (" + subselectExpression.SqlText + ")";
				else {
					result = result + LeftExpression.SqlText;
					switch ( ComparisonOperator ) {
						case ComparisonOperator.Equal: result = result + "="; break;
						case ComparisonOperator.Unequal: result = result + "<>"; break;
						case ComparisonOperator.Greater: result = result + ">"; break;
						case ComparisonOperator.GreaterOrEqual: result = result + ">="; break;
						case ComparisonOperator.Less: result = result + "<"; break;
						case ComparisonOperator.LessOrEqual: result = result + "<="; break;
						case ComparisonOperator.In: result = result + " IN "; break;
					}
					switch ( this.quantifier ) {
						case Quantifier.Any: result = result + "ANY "; break;
						case Quantifier.All: result = result + "ALL "; break;
						case Quantifier.None: break;
					}
					result = result + "(" + subselectExpression.SqlText + ")";
				}
				return result;
			}
		}




		/// <summary>
		/// Performs necessary preparations to processes the comparison.
		/// </summary>
		/// <param name="primaryContext">Data source context for the primary comparison expression.</param>
		/// <param name="secondaryContext">Second data source context for the comparison.</param>
		/// <param name="sessionServices">International format settings.</param>
		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			FieldList newSecondaryContext = FieldList.CreateUnion( primaryContext, secondaryContext );
			subselectExpression.Prepare( newSecondaryContext, null, null );

			if ( leftExpression == null )
				return;
			leftExpression.Prepare( primaryContext, secondaryContext, sessionServices );
			Expression.ManifestBindings( leftExpression );
			leftExpression.Unprepare();

			Expression rightExpression = Expression.CreateColumnReferenceExpression( subselectExpression.Fields[0].TableName, subselectExpression.Fields[0].Name, false );
			rightExpression.Prepare( subselectExpression.Fields, newSecondaryContext, sessionServices );

			if ( comparisonOperator == ComparisonOperator.In ) {
				comparisonOperator = ComparisonOperator.Equal;
				quantifier = Quantifier.Any;
			}
			ComparisonOperator converseOperator = ComparisonOperators.FlipOperator( comparisonOperator );
			if ( quantifier == Quantifier.All ) {
				converseOperator = ComparisonOperators.InvertOperator( converseOperator );
				negated = !negated;
				comparisonOperator = ComparisonOperator.Exists;
			}
			subselectExpression = new TableFilter( null, new SearchCondition( new BooleanTerm( new Fenviria.TurboDBManaged.ScalarComparison( false, rightExpression, LeftExpression, converseOperator ), null ), null ), subselectExpression );
			subselectExpression.Prepare( newSecondaryContext, null, null );
		}

		internal override bool IsPrepared {
			get { return base.IsPrepared; }
		}

		/// <summary>
		/// Cleans up all associated cursors.
		/// </summary>
		internal override void Unprepare() {
			base.Unprepare();
			this.subselectExpression.Unprepare();
		}

		/// <summary>
		/// Evaluates whether the subselect yields a record. Negates the value if negated is true.
		/// </summary>
		internal override LogicalValue Evaluate() {
			return EvaluateExists();
		}


		/// <summary>
		/// Traverses the tree and calls visitor.Perform() for each node until Perform returns false.
		/// </summary>
		/// <param name="visitor">The visitor.</param>
		internal override bool Traverse( IExpressionVisitor visitor ) {
			bool result = base.Traverse( visitor );
			if ( result )
				if ( this.LeftExpression != null )
					this.LeftExpression.Traverse( visitor );
			return result;
		}




		protected LogicalValue EvaluateExists() {
			if ( LeftExpression != null ) {
				LeftExpression.Calculate();
				if ( LeftExpression.Value.IsDBNull )
					return LogicalValue.False;
			}

			LogicalValue found;
			if ( subselectExpression.MoveFirst() )
				found = LogicalValue.True;
			else
				found = LogicalValue.False;
			if ( Negated )
				found = LogicalValue.InvertLogicalValue( found );
			return found;
		}

		protected LogicalValue EvaluateIn() {
			LeftExpression.Calculate();

			if ( LeftExpression.Value.IsDBNull ) {
				return LogicalValue.False;
			} else {
				LogicalValue found = LogicalValue.False;

				if ( Negated ) {
					found = LogicalValue.InvertLogicalValue( found );
				}
				return found;
			}
		}
		private Quantifier quantifier;
		private TableExpressionNode subselectExpression;

	}

	#endregion

    #region TableAccess
    internal class TableAccess : TableExpressionNode
    {
        internal TableAccess( LocalSession database, string baseTableName, string aliasName, bool temporary )
            : base( database )
        {
            this.session = database;
            this.baseTableName = baseTableName;
            this.aliasName = aliasName;
            this.isTemporary = temporary;
        }


        internal TableAccess( TableAccess tableAccess )
            : base( tableAccess )
        {
            this.baseTableName = tableAccess.baseTableName;
            this.aliasName = tableAccess.aliasName;
            this.isTemporary = tableAccess.isTemporary;
            if ( tableAccess.accessor != null )
                this.accessor = tableAccess.accessor.Clone();
        }


        internal Accessor Accessor
        {
            get { return accessor; }
        }


        public override TableExpressionNode Clone()
        {
            return new TableAccess( this );
        }


        public override string SqlText
        {
            get
            {
                string result = baseTableName;
                if ( aliasName != null )
                    result = result + " " + aliasName;
                return result;
            }
        }


        public string EffectiveName
        {
            get
            {
                if ( aliasName != null )
                    return aliasName;
                else
                    return baseTableName;
            }
        }


        public override FieldList Fields
        {
            get { return fields; }
        }


        public override void ExpandJokers( IEnumerable<SelectElement> selectElements )
        {
            foreach ( SelectElement selectElement in selectElements )
            {
                if ( selectElement is JokerSelectElement )
                {
                    if ( ( (JokerSelectElement)selectElement ).TableName == null || ( (JokerSelectElement)selectElement ).TableName.Equals( EffectiveName ) )
                    {
                        BaseTable BaseTable = (BaseTable)session.GetTable( baseTableName );
                        if ( BaseTable == null )
                            throw new TurboDBException( String.Format( "Table '{0}' not found", baseTableName ) );
                        foreach ( ColumnDefinition columnDefinition in BaseTable.ColumnDefinitions )
                            ( (JokerSelectElement)selectElement ).AddActualName( EffectiveName, columnDefinition.Name );
                    }
                }
            }
        }


        public override void Prepare( IFields parameters, SearchCondition searchCondition, IList<SortItem> sortItems )
        {
            BaseTable BaseTable = (BaseTable)session.GetTable( baseTableName );
            if ( BaseTable == null )
                throw new TurboDBException( String.Format( "Table '{0}' not found", baseTableName ) );
            if ( accessor != null )
                accessor.Dispose();
            accessor = new Accessor( BaseTable, EffectiveName, null );
            fields.Clear();
            foreach ( Field field in accessor.Fields )
                fields.Add( new RenameField( EffectiveName, field.Name, field ) );

            if ( searchCondition != null && searchCondition.InnerSearchCondition == null )
            {
                object lastNode = searchCondition;
                BooleanTerm booleanTerm = searchCondition.BooleanTerm;
                while ( booleanTerm != null )
                {
                    if ( IsExpressionNodeEvaluable( booleanTerm.Factor, fields, parameters ) )
                    {
                        if ( booleanTerm.Factor is FulltextContains )
                        {
                            booleanTerm.Factor.Prepare( parameters, fields, session );
                            fullTextSearches.Add( (FulltextContains)booleanTerm.Factor );
                        }
                        else
                            filterCondition = SearchCondition.CreateConjunction( filterCondition, booleanTerm.Factor );
                        if ( lastNode is BooleanTerm )
                        {
                            ( (BooleanTerm)lastNode ).ReplaceTerm( booleanTerm.Term );
                            booleanTerm = booleanTerm.Term;
                        }
                        else if ( booleanTerm.Term != null )
                        {
                            ( (SearchCondition)lastNode ).ReplaceTerm( booleanTerm.Term );
                            booleanTerm = booleanTerm.Term;
                        }
                        else
                        {
                            ( (SearchCondition)lastNode ).ReplaceTerm( BooleanTerm.CreateLiteral( true ) );
                            booleanTerm = null;
                        }
                    }
                    else
                    {
                        lastNode = booleanTerm;
                        booleanTerm = booleanTerm.Term;
                    }
                }
            }
            if ( filterCondition != null )
                filterCondition.Prepare( fields, parameters, session );

            if ( sortItems != null && sortItems.Count > 0 )
            {
                IndexDefinition newIndexDefinition = null;
                try
                {
                    foreach ( SortItem sortItem in sortItems )
                    {
                        if ( sortItem.Expression != null )
                        {
                            // An expression index is always ascending, so a descending item is left to the sorter.
                            if ( newIndexDefinition != null || sortItem.Descending )
                            {
                                newIndexDefinition = null;
                                break;
                            }
                            newIndexDefinition = new IndexExpression();
                            ( (IndexExpression)newIndexDefinition ).SetExpression( sortItem.Expression.Clone() );
                            continue;
                        }
                        else
                        {
                            if ( newIndexDefinition is IndexExpression )
                            {
                                newIndexDefinition = null;
                                break;
                            }
                            if ( newIndexDefinition == null )
                                newIndexDefinition = new IndexVector();
                            if ( !( newIndexDefinition is IndexVector ) )
                                throw new TurboDBException( "Unexpected sorting item type." );
                            string name;
                            if ( sortItem.ColumnNo > 0 )
                            {
                                if ( sortItem.ColumnNo >= accessor.ColumnDefinitions.Count )
                                {
                                    newIndexDefinition = null;
                                    break;
                                }
                                name = accessor.ColumnDefinitions[sortItem.ColumnNo - 1].Name;
                            }
                            else
                            {
                                if ( accessor.Fields.Find( null, sortItem.ColumnName ) == null )
                                {
                                    newIndexDefinition = null;
                                    break;
                                }
                                name = sortItem.ColumnName;
                            }
                            ( (IndexVector)newIndexDefinition ).AddLevel( name, 0, sortItem.Descending );
                        }
                    }
                }
                catch ( Exception )
                { newIndexDefinition = null; }

                if ( newIndexDefinition != null )
                {
                    newIndexDefinition.Prepare( accessor.ColumnDefinitions, accessor.Fields, session.MainCatalog );
                    Fenviria.TurboDBManaged.Index newIndex = BaseTable.FindIndexForDefinition( newIndexDefinition, false, false, true );
                    try
                    {
                        if ( newIndex == null )
                        {
                            string indexName = BaseTable.GetNewTempIndexName( false );
                            BaseTable.CreateIndex( indexName, newIndexDefinition, false, false );
                            newIndex = BaseTable.GetIndex( indexName );
                        }
                        accessor.SetAccessIndex( newIndex );
                        sortItems.Clear();
                    }
                    catch ( System.Exception )
                    { }
                }
            }
        }


        public override void Unprepare()
        {
            if ( accessor != null )
            {
                Table table = null;
                if ( isTemporary )
                {
                    try
                    {
                        table = accessor.Table;
                    }
                    catch ( TurboDBObjectUnavailableException )
                    { }
                }
                accessor.Dispose();
                accessor = null;
                if ( table != null )
                {
                    ILocker locker = table.Locker;
                    session.EraseBaseTable( (BaseTable)table );
                    Database.TheDatabase.LockManager.RemoveLocker( locker );
                }
            }
        }


        public void AssertPreparationValid()
        {
            Table table = accessor.Table;
        }


        public override void Traverse( ITableExpressionVisitor visitor )
        {
            visitor.Perform( this );
        }


        public override bool MoveFirst()
        {
            if ( accessor == null )
                throw new TurboDBObjectUnavailableException( "Cursor" );
            if ( filterCondition != null )
                accessor.SetFilter( filterCondition );
            foreach ( FulltextContains fulltextContains in fullTextSearches )
                ExecuteAndApplyFulltextSearch( fulltextContains );
            return accessor.MoveFirst();
        }


        public override bool MoveNext()
        {
            return accessor.MoveNext();
        }


        public override int ColumnCount
        {
            get { return accessor.ColumnCount; }
        }


        public override int KeyCount
        {
            get { return accessor.KeyCount; }
        }


        public override IEnumerable<Key> Keys
        {
            get { return accessor.Keys; }
        }


        public override Key PrimaryKey
        {
            get { return accessor.PrimaryKey; }
        }


        private void ExecuteAndApplyFulltextSearch( FulltextContains fulltextContains )
        {
            fulltextContains.FulltextSearchCondition.Calculate();
            FullTextSearchConditionParser parser = new FullTextSearchConditionParser();
            IFulltextExpressionNode root = parser.Parse( fulltextContains.FulltextSearchCondition.Value.GetString( false ) );
            RowSet rowSet = new RowSet( this.accessor.Table.RecordCount );
            Index index = null;
            foreach ( Index i in accessor.Table.Indexes )
            {
                if ( i.IsFulltext )
                {
                    index = i;
                    break;
                }
            }
            if ( index == null )
                throw new TurboDBException( "Table '{0}' does not have a full-text index.", null, accessor.Table.Name );
            FulltextIndex fulltextIndex = (FulltextIndex)accessor.Table.CreateIndexAccessor( index );
            root.Evaluate( fulltextIndex, ref rowSet );
            if ( fulltextContains.Negated )
                rowSet.Invert();
            fulltextIndex.Dispose();
            accessor.SetRowSet( rowSet );
        }


        private bool IsExpressionNodeEvaluable( BooleanFactor booleanFactor, FieldList fields, IFields parameters )
        {
            BindCheckerVisitor bcv = new BindCheckerVisitor( fields, parameters );
            booleanFactor.Traverse( bcv );
            return bcv.Result;
        }


        private class BindCheckerVisitor : IExpressionVisitor
        {
            public BindCheckerVisitor( IFields primaryContext, IFields secondaryContext )
            {
                this.primaryContext = primaryContext;
                this.secondaryContext = secondaryContext;
                this.result = true;
            }

            public bool Result
            {
                get { return result; }
            }

            public bool Perform( object node )
            {
                if ( node is SubselectComparison )
                {
                    result = false;
                    return false;
                }
                else if ( node is ColumnReference )
                {
                    if ( !( (ColumnReference)node ).Bind( primaryContext, secondaryContext, null, false ) )
                    {
                        result = false;
                        return false;
                    }
                }
                return true;
            }

            private IFields primaryContext;
            private IFields secondaryContext;
            bool result;
        }


        // Attributes
        private string baseTableName;
        private string aliasName;
        private bool isTemporary;
        private Accessor accessor;
        private SearchCondition filterCondition;
        private FieldList fields = new FieldList();
        private List<FulltextContains> fullTextSearches = new List<FulltextContains>();
    }
    #endregion
}
