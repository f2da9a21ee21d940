/*
 * Defines the predicate nodes of a selection condition, each producing a three-valued LogicalValue
 * so that nulls or incomparable values can give Unknown. A node is prepared against the primary
 * and secondary field contexts before Evaluate, which calculates its operand expressions and
 * combines their values; Unprepare releases that binding. The comparison subclasses apply their
 * negation flag to the computed result, and SqlText rebuilds condition text from the node tree.
 * Clone copies operand expressions rather than sharing them, and Traverse hands a node and then
 * its operands to a visitor.
 */
using System;
using System.Text;
using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged {
	#region BooleanFactor

	/// <summary>
	/// Base of the predicate nodes; negated is kept here so subclasses can get the "NOT " prefix
	/// through base.SqlText.
	/// </summary>
	internal abstract class BooleanFactor : IExpressionNode {

		protected internal bool negated;

		internal BooleanFactor( bool negated ) {
			this.negated = negated;
		}

		internal BooleanFactor( BooleanFactor source ) {
			this.negated = source.negated;
		}

		internal bool Negated {
			get {
				return negated;
			}
		}

		internal abstract BooleanFactor Clone();

		/// <summary>
		/// Returns only the negation prefix; subclasses append their own text to it.
		/// </summary>
		internal virtual string SqlText {
			get {
				string result = "";
				if ( negated )
					result += "NOT ";
				return result;
			}
		}

		internal abstract void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices );

		internal abstract bool IsPrepared { get; }

		internal abstract void Unprepare();

		internal abstract LogicalValue Evaluate();

		/// <summary>
		/// Leaf nodes return true without calling the visitor; nodes with operands override this.
		/// </summary>
		internal virtual bool Traverse( IExpressionVisitor visitor ) {
			return true;
		}

		public virtual bool IsLiteral {
			get {
				return false;
			}
		}

	}

	/// <summary>
	/// Constant condition; SqlText renders it as 1 = 1 or 1 = 0.
	/// </summary>
	internal class BooleanLiteral : BooleanFactor {

		private bool value;

		public BooleanLiteral( bool negated, bool value )
			: base( negated ) {
			this.value = value;
		}

		public BooleanLiteral( BooleanLiteral source ) : base( source ) {
			this.value = source.value;
		}

		internal override BooleanFactor Clone () {
			return new BooleanLiteral( this );
		}

		internal override string SqlText {
			get {
				if ( this.value == false )
					return "1 = 0";
				return "1 = 1";
			}
		}

		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			// noop
		}

		internal override bool IsPrepared {
			get {
				return true;
			}
		}

		internal override void Unprepare() {
			// noop
		}

		internal override LogicalValue Evaluate() {
			if ( this.value == false )
				return LogicalValue.False;
			return LogicalValue.True;
		}
		public override bool IsLiteral {
			get {
				return true;
			}
		}
	}

	/// <summary>
	/// Base for comparisons with a left operand; the constructor allows a null left expression only
	/// with Exists.
	/// </summary>
	internal abstract class Comparison : BooleanFactor {

		protected internal Expression leftExpression;
		protected internal ComparisonOperator comparisonOperator;

		public Comparison( bool negated, Expression leftExpression, ComparisonOperator comparisonOperator ) : base( negated ) {
			if ( leftExpression == null && comparisonOperator != ComparisonOperator.Exists )
				throw new ArgumentNullException( "leftExpression" );
			this.leftExpression = leftExpression;
			this.comparisonOperator = comparisonOperator;
		}

		public Comparison( Comparison source ) : base( source ) {
			this.leftExpression = source.leftExpression.Clone();
			this.comparisonOperator = source.comparisonOperator;
		}

		internal ComparisonOperator ComparisonOperator {
			get {
				return comparisonOperator;
			}
		}

		internal Expression LeftExpression {
			get {
				return leftExpression;
			}
		}

		/// <summary>
		/// Writes the negation, the left operand and the operator; subclasses add the right
		/// operand, and operators not listed here, such as Like or Between, add no text.
		/// </summary>
		internal override string SqlText {
			get {
				string result = base.SqlText;
				result += this.leftExpression.SqlText;
				switch ( this.ComparisonOperator ) {
					case ComparisonOperator.Equal:
						result += " = ";
						break;
					case ComparisonOperator.Greater:
						result += " > ";
						break;
					case ComparisonOperator.GreaterOrEqual:
						result += " >= ";
						break;
					case ComparisonOperator.IsNull:
						result += " IS NULL";
						break;
					case ComparisonOperator.Less:
						result += " < ";
						break;
					case ComparisonOperator.LessOrEqual:
						result += " <= ";
						break;
					case ComparisonOperator.Unequal:
						result += " <> ";
						break;
				}
				return result;
			}
		}

		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			if ( this.leftExpression != null )
				leftExpression.Prepare( primaryContext, secondaryContext, sessionServices );
		}

		internal override bool IsPrepared {
			get {
				return ( leftExpression == null || leftExpression.IsPrepared );
			}
		}

		internal override void Unprepare() {
			if ( leftExpression != null )
				leftExpression.Unprepare();
		}

		/// <summary>
		/// Only calculates the left operand and answers Unknown; BetweenComparison calls it for
		/// that calculation.
		/// </summary>
		internal override LogicalValue Evaluate() {
			if ( leftExpression != null )
				leftExpression.Calculate();
			return LogicalValue.Unknown;
		}

		/// <summary>
		/// A visitor returning false stops the descent into the operands, and that false is passed
		/// to the caller.
		/// </summary>
		internal override bool Traverse( IExpressionVisitor visitor ) {
			bool result = visitor.Perform( this );
			if ( result && leftExpression != null )
				leftExpression.Traverse( visitor );
			return result;
		}
	}

	internal class ScalarComparison : Comparison {

		#region decisionTable

		/// <summary>
		/// Rows follow the operator value minus 1, so Equal (1) uses row 0 and GreaterOrEqual (6)
		/// row 5; the column is the integer value of the CompareResult. The rows imply the column
		/// order less, equal, greater, undefined, and the last column gives Unknown for every
		/// operator. Example: Less with left 3 and right 5 compares as less, which is row 2, column
		/// 0, giving True.
		/// </summary>
		private static LogicalValue[,] decisionTable = new LogicalValue[6, 4]{
													   { LogicalValue.False, LogicalValue.True, LogicalValue.False, LogicalValue.Unknown },		//	ComparisonOperator.Equal);
													   { LogicalValue.True, LogicalValue.False, LogicalValue.True, LogicalValue.Unknown },		//	ComparisonOperator.Unequal); 
													   { LogicalValue.True, LogicalValue.False, LogicalValue.False, LogicalValue.Unknown },		//	ComparisonOperator.Less);
													   { LogicalValue.True, LogicalValue.True, LogicalValue.False, LogicalValue.Unknown },		//	ComparisonOperator.LessOrEqual);
													   { LogicalValue.False, LogicalValue.False, LogicalValue.True, LogicalValue.Unknown },		//	ComparisonOperator.Greater);
													   { LogicalValue.False, LogicalValue.True, LogicalValue.True, LogicalValue.Unknown }		//	ComparisonOperator.GreaterOrEqual);
		};

		#endregion decisionTable

		/// <summary>
		/// May be null, in which case only IsNull gives a definite answer.
		/// </summary>
		private Expression rightExpression;

		internal ScalarComparison( bool negated, Expression leftExpression, Expression rightExpression, ComparisonOperator comparisonOperator )
			: base( negated, leftExpression, comparisonOperator ) {
			this.rightExpression = rightExpression;
		}

		internal ScalarComparison( ScalarComparison source ) : base( source ) {
			if ( source.rightExpression != null )
				this.rightExpression = source.rightExpression.Clone();
		}

		internal override BooleanFactor Clone () {
			return new ScalarComparison( this );
		}

		internal Expression RightExpression {
			get {
				return rightExpression;
			}
		}

		internal override string SqlText {
			get {
				string result = base.SqlText;
				if ( rightExpression != null )
					result += rightExpression.SqlText;
				return result;
			}
		}

		internal override bool Traverse( IExpressionVisitor visitor ) {
			bool result = base.Traverse( visitor );
			if ( result && rightExpression != null )
				rightExpression.Traverse( visitor );
			return result;
		}

		internal override LogicalValue Evaluate() {
			LeftExpression.Calculate();
			LogicalValue result;
			// Without a right operand only IsNull yields True or False; any other operator gives
			// Unknown.
			if ( this.rightExpression == null ) {
				switch ( comparisonOperator ) {
					case ComparisonOperator.IsNull:
						if ( LeftExpression.Value.IsDBNull )
							result = LogicalValue.True;
						else
							result = LogicalValue.False;
						break;
					default:
						result = LogicalValue.Unknown;
						break;
				}
			}
			else {
				rightExpression.Calculate();
				CompareResult cr = FieldBase.Compare( leftExpression.Value, rightExpression.Value, CompareOptions.Default );
				// Only operators 1 to 6 have rows; LikeComparison overrides Evaluate, so its
				// operator never reaches this lookup.
				result = decisionTable[(int)this.comparisonOperator - 1, (int)cr];
			}
			// Negation is applied after the table lookup, to the three-valued result.
			if ( Negated )
				result = LogicalValue.InvertLogicalValue( result );
			return result;
		}

		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			LeftExpression.Prepare( primaryContext, secondaryContext, sessionServices );
			if ( rightExpression != null ) {
				rightExpression.Prepare( primaryContext, secondaryContext, sessionServices );
				// Operands are accepted if either domain converts to the other, or else if the
				// right and then the left expression can be forced into the other's domain;
				// otherwise a type mismatch is thrown.
				if ( !LeftExpression.Domain.CanConvertTo( rightExpression.Domain ) &&
					!rightExpression.Domain.CanConvertTo( LeftExpression.Domain ) &&
					!rightExpression.TryForceDomain( LeftExpression.Domain ) &&
					!LeftExpression.TryForceDomain( rightExpression.Domain ) )
					throw new TurboDBTypeMismatchException( LeftExpression.Domain, rightExpression.Domain );
			}
		}

		internal override bool IsPrepared {
			get {
				bool prepared = base.IsPrepared;
				if ( rightExpression != null )
					prepared &= rightExpression.IsPrepared;
				return prepared;
			}
		}

		/// <summary>
		/// The right operand is unprepared before the left, the reverse of Prepare.
		/// </summary>
		internal override void Unprepare() {
			if ( rightExpression != null )
				rightExpression.Unprepare();
			base.Unprepare();
		}
	}

	internal class BetweenComparison : Comparison {

		private Expression lowerExpression;
		private Expression upperExpression;

		internal BetweenComparison( bool negated, Expression leftExpression, Expression lowerExpression, Expression upperExpression ) : base( negated, leftExpression, ComparisonOperator.Between ) {
			this.lowerExpression = lowerExpression;
			this.upperExpression = upperExpression;
		}

		internal BetweenComparison( BetweenComparison source ) : base( source ) {
			this.lowerExpression = source.lowerExpression.Clone();
			this.upperExpression = source.upperExpression.Clone();
		}

		internal override BooleanFactor Clone () {
			return new BetweenComparison( this );
		}

		/// <summary>
		/// Builds its whole text here, since the base writes no operator text for Between.
		/// </summary>
		internal override string SqlText {
			get {
				return ( Negated ? "NOT " : "" ) + this.leftExpression.SqlText + " BETWEEN " + this.lowerExpression.SqlText + " AND " + this.upperExpression.SqlText;
			}
		}

		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			base.Prepare( primaryContext, secondaryContext, sessionServices );
			leftExpression.Prepare( primaryContext, secondaryContext, sessionServices );
			lowerExpression.Prepare( primaryContext, secondaryContext, sessionServices );
			// Only the bounds may be forced into the left operand's domain; the left operand keeps
			// its own domain.
			if ( !leftExpression.Domain.CanConvertTo( lowerExpression.Domain ) &&
				!lowerExpression.Domain.CanConvertTo( leftExpression.Domain ) &&
				!lowerExpression.TryForceDomain( leftExpression.Domain ) )
				throw new TurboDBTypeMismatchException( leftExpression.Domain, lowerExpression.Domain );
			upperExpression.Prepare( primaryContext, secondaryContext, sessionServices );
			if ( !leftExpression.Domain.CanConvertTo( upperExpression.Domain ) &&
				!upperExpression.Domain.CanConvertTo( leftExpression.Domain ) &&
				!upperExpression.TryForceDomain( leftExpression.Domain ) )
				throw new TurboDBTypeMismatchException( leftExpression.Domain, upperExpression.Domain );
		}

		/// <summary>
		/// Lower and upper bounds are both inclusive, and a failed lower comparison returns False
		/// without comparing the upper bound. Negated is applied to the result.
		/// </summary>
		internal override LogicalValue Evaluate() {
			// The base call calculates the left operand; both bounds are then calculated even when
			// the lower comparison already decides the result.
			base.Evaluate();
			lowerExpression.Calculate();
			upperExpression.Calculate();
			LogicalValue result;
			CompareResult cr = leftExpression.Value.CompareTo( lowerExpression.Value, CompareOptions.Default );
			if ( cr == CompareResult.Undefined )
				result = LogicalValue.Unknown;
			else if ( cr == CompareResult.Less )
				result = LogicalValue.False;
			else {
				// Example: left 5 with bounds 1 and 5 compares greater than the lower bound and
				// equal to the upper, giving True.
				cr = leftExpression.Value.CompareTo( upperExpression.Value, CompareOptions.Default );
				if ( cr == CompareResult.Undefined )
					result = LogicalValue.Unknown;
				else if ( cr == CompareResult.Greater )
					result = LogicalValue.False;
				else
					result = LogicalValue.True;
			}
			if ( Negated )
				result = LogicalValue.InvertLogicalValue( result );
			return result;
		}

	}

	internal class LikeComparison : ScalarComparison {

		/// <summary>
		/// '\0' means no escape character, and SqlText then leaves out the ESCAPE clause.
		/// </summary>
		private char escapeChar;

		internal LikeComparison( bool negated, Expression leftExpression, Expression rightExpression )
			: base( negated, leftExpression, rightExpression, ComparisonOperator.Like ) {
			this.escapeChar = '\0';
		}

		internal void SetEscapeChar( char c ) {
			escapeChar = c;
		}

		internal override string SqlText {
			get {
				string result = "";
				if ( Negated )
					result += "NOT ";
				result = result + LeftExpression.SqlText + " LIKE " + RightExpression.SqlText;
				if ( escapeChar != '\0' )
					result = result + " ESCAPE " + escapeChar;
				return result;
			}
		}

		internal override LogicalValue Evaluate() {
			LeftExpression.Calculate();
			RightExpression.Calculate();
			LogicalValue result;
			// A null on either side gives Unknown before any matching is done. Otherwise the right
			// value is the pattern, matched against the left value's text with '%' and '_' as
			// wildcards and escapeChar as the escape.
			if ( LeftExpression.Value.IsDBNull || RightExpression.Value.IsDBNull )
				result = LogicalValue.Unknown;
			else if ( RightExpression.Value.GetString( false ).Matches( 0, LeftExpression.Value.GetString( false ), 0, '%', '_', this.escapeChar, false ) )
				result = LogicalValue.True;
			else
				result = LogicalValue.False;
			if ( Negated )
				result = LogicalValue.InvertLogicalValue( result );
			return result;
		}

		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices ) {
			// Relies on ScalarComparison.Prepare, including its domain check between the value and
			// the pattern.
			base.Prepare( primaryContext, secondaryContext, sessionServices );
		}

		internal override bool IsPrepared {
			get {
				return base.IsPrepared;
			}
		}

		internal override void Unprepare() {
			base.Unprepare();
			RightExpression.Unprepare();
		}
	}
}
#endregion BooleanFactor
