using System;

namespace Fenviria.TurboDBManaged {
	/// <summary>
	/// A visitor that ensures that all column references have non-empty scope names
	/// </summary>
	internal class ManifestBindingsVisitor : IExpressionVisitor {

		public ManifestBindingsVisitor() {
		}
		
		/// <summary>
		/// Fills in a missing table name from the bound field, falling back to its base table name
		/// when the field's table name is empty. The reference must already be bound, since Field
		/// is dereferenced.
		/// </summary>
		public bool Perform(object node) {
			if(node is ColumnReference && String.IsNullOrEmpty(((ColumnReference) node).TableName)) {
				ColumnReference reference = (ColumnReference) node;
				string scopeName = reference.Field.TableName;
				if(scopeName == "") scopeName = reference.Field.BaseTableName;
				reference.ReplaceTableName(scopeName);
			}
			return true;
		}
	}
} //ns: Fenviria.TurboDBManaged
