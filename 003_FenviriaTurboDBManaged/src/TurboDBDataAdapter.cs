/*
 * Adapter that fills data from TurboDB and writes changes back. Its two events keep their handlers
 * in the inherited Events list under private keys. During an update the base class builds each
 * row's event args through the two factory overrides, which produce the TurboDB-specific types. It
 * then passes those args to OnRowUpdating and OnRowUpdated, which cast them and call the
 * subscribed handlers. TurboDBCommandBuilder subscribes to RowUpdating to supply its generated
 * commands.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged {
   /// <summary>
   /// Fills a DataSet from a TurboDB database and writes the changes back through its insert,
   /// update and delete commands.
   /// </summary>
   [ToolboxItem(true)]
   [Designer("Fenviria.TurboDBManaged.Design.TurboDBDataAdapterDesigner, Fenviria.TurboDB.Managed20.Designer")]
   public sealed class TurboDBDataAdapter : DbDataAdapter {
      /// <summary>
      /// Keys into the inherited Events list. Each is a distinct object, so the two events never
      /// share a handler slot.
      /// </summary>
      private static readonly object EventRowUpdating = new object();
      private static readonly object EventRowUpdated = new object();

      public TurboDBDataAdapter() {
      }

      public TurboDBDataAdapter(TurboDBCommand selectCommand) {
         SelectCommand = selectCommand;
      }

      public TurboDBDataAdapter(string selectCommandText, TurboDBConnection connection)
         : this(new TurboDBCommand(selectCommandText, connection)) {
      }

      /// <summary>
      /// Occurs before a row is written back.
      /// </summary>
      public event TurboDBRowUpdatingEventHandler RowUpdating {
         add { Events.AddHandler(EventRowUpdating, value); }
         remove { Events.RemoveHandler(EventRowUpdating, value); }
      }

      /// <summary>
      /// Occurs after a row has been written back.
      /// </summary>
      public event TurboDBRowUpdatedEventHandler RowUpdated {
         add { Events.AddHandler(EventRowUpdated, value); }
         remove { Events.RemoveHandler(EventRowUpdated, value); }
      }

      /// <summary>
      /// The command must be a TurboDBCommand, or this cast throws while the update is running.
      /// </summary>
      protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) {
         return new TurboDBRowUpdatingEventArgs(dataRow, (TurboDBCommand)command, statementType, tableMapping);
      }

      protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) {
         return new TurboDBRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
      }

      protected override void OnRowUpdating(RowUpdatingEventArgs value) {
         TurboDBRowUpdatingEventHandler handler = (TurboDBRowUpdatingEventHandler)Events[EventRowUpdating];
         // Nothing is raised when there are no subscribers or when the args are not the TurboDB
         // type; both cases pass silently.
         if (handler != null && value is TurboDBRowUpdatingEventArgs)
            handler(this, (TurboDBRowUpdatingEventArgs)value);
      }

      protected override void OnRowUpdated(RowUpdatedEventArgs value) {
         TurboDBRowUpdatedEventHandler handler = (TurboDBRowUpdatedEventHandler)Events[EventRowUpdated];
         if (handler != null && value is TurboDBRowUpdatedEventArgs)
            handler(this, (TurboDBRowUpdatedEventArgs)value);
      }
   }
}
