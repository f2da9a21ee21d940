/*
 * Names the comparison operators used in selection conditions and provides two rewrites of them.
 * FlipOperator gives the operator that keeps a comparison true when its two operands swap sides.
 * InvertOperator gives the operator that expresses the comparison's negation.
 */
namespace Fenviria.TurboDBManaged {
	/// <summary>Identifies a comparison operator by name.</summary>
	internal enum ComparisonOperator : int {
		/// <summary>
		/// The numbers matter: ScalarComparison indexes its decision table with the value minus 1,
		/// so Equal through GreaterOrEqual must stay 1 to 6 in this order.
		/// </summary>
		Undefined = 0,
		Equal,
		Unequal,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		IsNull,
		Like,
		Between,
		In,
		Exists,
	}

	internal class ComparisonOperators {

		/// <summary>
		/// Swapping operands mirrors the ordering operators, so a &lt; b becomes b &gt; a, while
		/// Equal and Unequal stay unchanged; IsNull, Between, In and Exists throw.
		/// </summary>
		internal static ComparisonOperator FlipOperator( ComparisonOperator op ) {
			ComparisonOperator result;
			switch ( op ) {
				case ComparisonOperator.Equal:
					result = ComparisonOperator.Equal;
					break;
				case ComparisonOperator.Unequal:
					result = ComparisonOperator.Unequal;
					break;
				case ComparisonOperator.Less:
					result = ComparisonOperator.Greater;
					break;
				case ComparisonOperator.LessOrEqual:
					result = ComparisonOperator.GreaterOrEqual;
					break;
				case ComparisonOperator.Greater:
					result = ComparisonOperator.Less;
					break;
				case ComparisonOperator.GreaterOrEqual:
					result = ComparisonOperator.LessOrEqual;
					break;
				case ComparisonOperator.IsNull:
				case ComparisonOperator.Between:
				case ComparisonOperator.In:
				case ComparisonOperator.Exists:
					throw new TurboDBException( "Cannot flip this operator" );
				default:
					result = ComparisonOperator.Exists;
					break;
			}
			return result;
		}

		/// <summary>
		/// Negation turns each ordering operator into its complement, so NOT (a &lt; b) becomes a
		/// &gt;= b, and it swaps Equal with Unequal.
		/// </summary>
		internal static ComparisonOperator InvertOperator( ComparisonOperator op ) {
			ComparisonOperator result;
			switch ( op ) {
				case ComparisonOperator.Equal:
					result = ComparisonOperator.Unequal;
					break;
				case ComparisonOperator.Unequal:
					result = ComparisonOperator.Equal;
					break;
				case ComparisonOperator.Less:
					result = ComparisonOperator.GreaterOrEqual;
					break;
				case ComparisonOperator.LessOrEqual:
					result = ComparisonOperator.Greater;
					break;
				case ComparisonOperator.Greater:
					result = ComparisonOperator.LessOrEqual;
					break;
				case ComparisonOperator.GreaterOrEqual:
					result = ComparisonOperator.Less;
					break;
				case ComparisonOperator.IsNull:
				case ComparisonOperator.In:
				case ComparisonOperator.Exists:
					throw new TurboDBException( "Cannot invert this operator" );
				default:
					result = ComparisonOperator.Exists;
					break;
			}
			return result;
		}
	}

}
