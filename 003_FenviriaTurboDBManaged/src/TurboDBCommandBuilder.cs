/*
 * Generates insert, update and delete commands for a TurboDBDataAdapter by plugging TurboDB
 * conventions into DbCommandBuilder. The base class reads the schema through the adapter's select
 * command, then calls back into the quoting and parameter-naming overrides here.
 * SetRowUpdatingHandler hooks the builder to the adapter's RowUpdating event, and its handler
 * forwards to the base so the generated commands are used when the adapter updates rows.
 */
using System;
using System.Data;
using System.Data.Common;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   /// <summary>
   /// Builds the insert, update and delete commands of a TurboDBDataAdapter from its select
   /// command. Identifiers are quoted with [ and ], parameters are written as @name.
   /// </summary>
   public sealed class TurboDBCommandBuilder : DbCommandBuilder {

      public TurboDBCommandBuilder() {
         QuotePrefix = "[";
         QuoteSuffix = "]";
      }

      public TurboDBCommandBuilder(TurboDBDataAdapter adapter)
         : this() {
         DataAdapter = adapter;
      }

      public new TurboDBDataAdapter DataAdapter {
         get { return (TurboDBDataAdapter)base.DataAdapter; }
         set { base.DataAdapter = value; }
      }

      public override string QuoteIdentifier(string unquotedIdentifier) {
         return unquotedIdentifier.QuoteString('[', ']');
      }

      public override string UnquoteIdentifier(string quotedIdentifier) {
         return quotedIdentifier.UnquoteString('[', ']');
      }

      /// <summary>
      /// Left empty, so each generated parameter keeps exactly what the base class set on it.
      /// </summary>
      protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) {
      }

      protected override string GetParameterName(int parameterOrdinal) {
         return "@p" + parameterOrdinal;
      }

      protected override string GetParameterName(string parameterName) {
         return "@" + parameterName;
      }

      protected override string GetParameterPlaceholder(int parameterOrdinal) {
         return "@p" + parameterOrdinal;
      }

      private void RowUpdatingHandler(object sender, TurboDBRowUpdatingEventArgs e) {
         base.RowUpdatingHandler(e);
      }

      protected override void SetRowUpdatingHandler(DbDataAdapter adapter) {
         // The base calls this for the old adapter while it is still the current one, then for the
         // new adapter before storing it; comparing with base.DataAdapter tells the two calls
         // apart.
         if (adapter == base.DataAdapter)
            ((TurboDBDataAdapter)adapter).RowUpdating -= RowUpdatingHandler;
         else
            ((TurboDBDataAdapter)adapter).RowUpdating += RowUpdatingHandler;
      }
   }
}
