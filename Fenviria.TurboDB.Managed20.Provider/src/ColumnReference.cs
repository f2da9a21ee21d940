/*
 * Binds a column or parameter name to a field from the available contexts, and copies that field's
 * current value into its own data value on each calculation. Parameters are stored with the table
 * name "_Param". That marker makes them count as constants, renders them as :name and lets a
 * text-typed parameter be forced to another type.
 */
using System;
using System.Resources;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class ColumnReference : Factor {
		
		string tableName;
		string columnName;
		Field field;

		internal ColumnReference(string tableName, string columnName) {
			this.tableName = tableName;
			this.columnName = columnName;
		}

		/// <summary>
		/// Parameters take the same path as columns; the marker table name "_Param" is what Bind,
		/// SqlText, IsConstant and TryForceDomain test for.
		/// </summary>
		internal ColumnReference(string parameterName) {
			this.tableName = "_Param";
			this.columnName = parameterName;
		}
		
		internal ColumnReference(ColumnReference source) : base(source) {
			this.tableName = source.tableName;
			this.columnName = source.columnName;
			if(source.field != null) this.field = source.field.Clone();
		}

		internal Field Field {
			get {return field;}
		}
		
		internal string TableName {
			get {return tableName;}
		}
		
		internal void ReplaceTableName(string newTableName) {
			this.tableName = newTableName;
		}

		internal string ColumnName {
			get {return columnName;}
		}

		/// <summary>
		/// The primary context is searched first, so a name present in both contexts binds to the
		/// primary one. With throwException false, a missing name only returns false.
		/// </summary>
		internal bool Bind(IFields primaryContext, IFields secondaryContext, 
			ISessionServices sessionServices, bool throwException) 
		{
			if(primaryContext != null)
				field = primaryContext.Find(tableName, columnName);
			if(field == null && secondaryContext != null)
				field = secondaryContext.Find(tableName, columnName);
			if(field == null) {
				if(throwException) {
					if(tableName == "_Param")
						throw new TurboDBException("Parameter [" + columnName + "] must be declared.");
					else if(String.IsNullOrEmpty(tableName))
						throw new TurboDBException("Column [" + columnName + "] is unknown.");
					else
						throw new TurboDBException("Column [" + tableName + "].[" + columnName + "] is unknown.");
				}
				return false;
			}
			return true;
		}

		internal override Factor Clone() {
			return new ColumnReference(this);
		}

		internal override bool IsConstant {
			get {return tableName == "_Param";}
		}

		internal override bool IsColumnReference {
			get {return true;}
		}

		internal override string SqlText {
			get {
				string r;
				if(String.IsNullOrEmpty(tableName))
					r = columnName.QuoteString('[', ']');
				else if(tableName == "_Param")
					r = ":" + columnName;
				else
					r = tableName.QuoteString('[', ']') + "." + columnName.QuoteString('[', ']');
				return r;
			}
		}

		internal override DataValue Value {
			get {return value;}
		}

		internal override bool Traverse(IExpressionVisitor visitor) {
			return base.Traverse(visitor);
		}
		
		internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
			Bind(primaryContext, secondaryContext, sessionServices, true);
			// Bind has already thrown if nothing was found, so field is set here. The value's type
			// is the field's type, inverted when the reference is negative.
			value = field.Domain.GetInvertedDomain(negative).CreateDataValue();
		}

		internal override bool IsPrepared() {
			return value != null;
		}

		internal override bool TryForceDomain(Domain domain) {
			if(this.field.TableName == "_Param" && this.Domain is StringDomain) {
				this.value = domain.GetInvertedDomain(negative).CreateDataValue();
				return true;
			}
			return false;
		}

		internal override void Unprepare() {
			this.value = null;
		}

		protected override void DoCalculate() {
			// Only the raw field value is copied; the sign is applied afterwards by
			// Factor.Calculate.
			this.value.SetValue(field.Value, false);
		}
	} // class ColumnReference
} // namespace Fenviria.TurboDBManaged
