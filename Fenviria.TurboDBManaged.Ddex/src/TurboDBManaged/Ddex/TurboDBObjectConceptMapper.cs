/*
 * Maps TurboDB native type names to DbType values, .NET framework types and provider type codes.
 * Each of the three lookups filters the DataTypes table by TypeName and reads one column of the
 * first matching row. When no row matches, it falls back to the base mapper's result.
 * EscapeFilterValue prepares the name before it goes into the filter expression.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio.Data.AdoDotNet;
using Fenviria.TurboDBManaged.Ddex;
using System.Data;

namespace Fenviria.TurboDBManaged.Ddex
{
    public class TurboDBObjectConceptMapper : AdoDotNetObjectConceptMapper
	{
		public TurboDBObjectConceptMapper()
		{
            Debug.WriteLine("TurboDBObjectConceptMapper constructed.");
		} // Constructor


		/// <summary>
		/// Handles Native Type Storage.
		/// Type mapping
		/// </summary>
		/// <param name="nativeType"></param>
		/// <returns></returns>
		protected override DbType GetDbTypeFromNativeType(string nativeType)
		{
            Debug.WriteLine(string.Format("TurboDBObjectConceptMapper.GetDbTypeFromNativeType({0}).", nativeType));

			// Doubling single quotes keeps a name such as o'x inside the quoted literal, giving
			// the filter TypeName = 'o''x' rather than ending the literal early.
			DataRow[] dataRow = DataTypes.Select(String.Format("TypeName = '{0}'", EscapeFilterValue(nativeType)));
			if (dataRow != null && dataRow.Length > 0)
			{
				// Only the first matching row counts, and its DbType column is read as an integer
				// and cast to the enum.
				return (DbType)Convert.ToInt32(dataRow[0]["DbType"]);
			}
			return base.GetDbTypeFromNativeType(nativeType);
		} // GetDbTypeFromNativeType


		/// <summary>
		/// Handles Native Type Storage.
		/// </summary>
		/// <param name="nativeType"></param>
		/// <returns></returns>
		protected override Type GetFrameworkTypeFromNativeType(string nativeType)
		{
            Debug.WriteLine(string.Format("TurboDBObjectConceptMapper.GetFrameworkTypeFromNativeType({0}).", nativeType));

            DataRow[] dataRow = DataTypes.Select(String.Format("TypeName = '{0}'", EscapeFilterValue(nativeType)));
			if (dataRow != null && dataRow.Length > 0)
			{
				// Type.GetType resolves the type name held in the DataType column. It returns null
				// when that name cannot be resolved, and the base mapper is not consulted in that
				// case.
				return Type.GetType(dataRow[0]["DataType"].ToString());
			}
			return base.GetFrameworkTypeFromNativeType(nativeType);
		} // GetFrameworkTypeFromNativeType
 

		protected override int GetProviderTypeFromNativeType(string nativeType)
		{
			Debug.WriteLine(string.Format("TurboDBObjectConceptMapper.GetProviderTypeFromNativeType({0}).", nativeType));

			DataRow[] dataRow = DataTypes.Select(String.Format("TypeName = '{0}'", EscapeFilterValue(nativeType)));
			if (dataRow != null && dataRow.Length > 0)
			{
				return Convert.ToInt32(dataRow[0]["ProviderDbType"]);
			}
			return base.GetProviderTypeFromNativeType(nativeType);
		} // GetProviderTypeFromNativeType


		/// <summary>
		/// Escapes a value for use inside a quoted filter expression literal.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		} // EscapeFilterValue
	} // class TurboDBObjectConceptMapper
}
