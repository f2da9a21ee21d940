/*
 * Searches an expression tree for a column reference matching ScopeName and ColumnName, where a
 * null name matches anything. Set both names, traverse the tree, then read ColumnReference.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// visitor to find if an expression refers to the specified column
	/// </summary>
	internal class RefersToVisitor : IExpressionVisitor {
		
		string scopeName;
		string fieldName;

		ColumnReference columnReference;

		public RefersToVisitor() {
		}

		public string ScopeName {
			get {return scopeName;}
			set {
				scopeName = value;
				// Changing either name clears the previous result.
				columnReference = null;
			}
		}

		public string ColumnName {
			get {return fieldName;}
			set {
				fieldName = value;
				columnReference = null;
			}
		}

		public ColumnReference ColumnReference {
			get {return columnReference;}
		}

		public bool Perform(object node) {
			bool recurse = true;
			if(node is ColumnReference) {
				if(scopeName == null || ((ColumnReference)node).TableName.IsTdbIdentifierEqual(scopeName)) {
					if(fieldName == null || ((ColumnReference)node).ColumnName.IsTdbIdentifierEqual(fieldName)) {
						// Only the matched node's children are skipped; traversal goes on
						// elsewhere, so a later match replaces this one.
						columnReference = (ColumnReference)node;
						recurse = false;
					}
				}
			}
			return recurse;
		}
	}
} //ns: Fenviria.TurboDBManaged
