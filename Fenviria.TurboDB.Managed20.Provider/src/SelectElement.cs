/*
 * Models an entry of a select list; JokerSelectElement is the "*" or "Table.*" form, which
 * CreateFields expands into one renamed output field per matching field of the primary context.
 * Its Prepare and Unprepare are empty.
 */
using System;
using System.Collections.Generic;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal abstract class SelectElement
	{
		internal abstract SelectElement Clone();

		internal abstract String SqlText { get; }

		internal abstract void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices );

		internal abstract void Unprepare();

		internal abstract void CreateFields( FieldList fields, IFields primaryContext, IFields parameters, String aliasName );
	}


	internal class JokerSelectElement : SelectElement
	{
		internal JokerSelectElement(string tableName)
		{
			this.tableName = tableName;
		}


		internal JokerSelectElement(JokerSelectElement source)
		{
			this.tableName = source.tableName;
		}


		internal override SelectElement Clone()
		{
			return new JokerSelectElement(this);
		}


		internal string TableName
		{
			get { return this.tableName; }
		}

		
		internal override string SqlText
		{
			get { if (tableName != null) return tableName + ".*"; else return "*"; }
		}


		internal List<CompleteName> ActualNames
		{
			get { return actualNames; }
		}


		internal override void Prepare( IFields primaryContext, IFields secondaryContext, ISessionServices sessionService )
		{
		}


		internal override void Unprepare()
		{
		}


		internal void AddActualName( string scopeName, string columnName )
		{
			// The list stays null until the first name is added, so ActualNames returns null for
			// an element that never received one.
			if (actualNames == null)
				actualNames = new List<CompleteName>(50);
			CompleteName cn;
			cn.scopeName = scopeName;
			cn.columnName = columnName;
			actualNames.Add(cn);
		}


		internal override void CreateFields( FieldList fields, IFields primaryContext, IFields parameters, String aliasName )
		{
			foreach (Field field in primaryContext)
			{
				// With no table name, every field except those of the "_Param" table is taken;
				// with a table name, only that table's fields are taken, e.g. "Orders.*" keeps
				// just fields whose table is Orders. Each field is wrapped under the alias, or an
				// empty scope, with a name made unique within the list.
				if ((tableName == null && !field.TableName.IsTdbIdentifierEqual("_Param")) || field.TableName.IsTdbIdentifierEqual(tableName))
					fields.Add(new RenameField(aliasName ?? "", fields.MakeUniqueName(field.Name), field));
			}
		}


		internal struct CompleteName
		{
			public string scopeName;
			public string columnName;
		}

		private List<CompleteName> actualNames;
		private string tableName;
	}
}
