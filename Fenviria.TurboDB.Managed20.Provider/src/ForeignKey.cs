/*
 * Holds a foreign key definition as text: the child index spec, the parent table name, the parent
 * index spec and the actions for update and delete. The index, parent table, parent index and
 * action statements are resolved later through the Set methods, and IsValid reports whether the
 * three lookups have all been filled in. SetupException lets the caller record why resolving
 * failed.
 */
using System;

namespace Fenviria.TurboDBManaged {

   /// <summary>
   /// Contains all information needed to create a foreign key
   /// </summary>
   internal class ForeignKey {
   #region Construction
      internal
      ForeignKey(string name, string indexSpec, string parentTableName, string parentIndexSpec,
                 ForeignKey.Action updateAction, ForeignKey.Action deleteAction) {
         this.name = name;
         this.indexSpec = indexSpec;
         this.parentTableName = parentTableName;
         this.parentIndexSpec = parentIndexSpec;
         this.updateAction = updateAction;
         this.deleteAction = deleteAction;
      }

      // Copy constructor
      internal
      ForeignKey(ForeignKey source) {
         name = source.name;
         indexSpec = source.indexSpec;
         parentTableName = source.parentTableName;
         parentIndexSpec = source.parentIndexSpec;
         updateAction = source.UpdateAction;
         deleteAction = source.DeleteAction;
      }

      // Copy constructor
      internal
      ForeignKey(ForeignKey source, bool dummy) {
         name = source.name;
         indexSpec = source.indexSpec;
         parentTableName = source.parentTableName;
         parentIndexSpec = source.parentIndexSpec;
         updateAction = source.UpdateAction;
         deleteAction = source.DeleteAction;
      }
   #endregion


      /// <summary>
      /// Copies only the textual definition and the actions; the resolved index, parent table,
      /// parent index, action statements and SetupException start out null in the copy.
      /// </summary>
      internal
      ForeignKey Copy() {
         return new ForeignKey(this);
      }


      internal
      string Name { get { return name; } }

      internal
      string IndexSpecification { get { return indexSpec; } }

      internal
      Index Index { get { return index; } }

      internal
      string ParentTableName { get { return parentTableName; } }

      internal
      Table ParentTable { get { return parentTable; } }

      internal
      string ParentIndexSpecification { get { return parentIndexSpec; } }

      internal
      Index ParentIndex { get { return parentIndex; } }

      internal
      ForeignKey.Action UpdateAction { get { return updateAction; } }

      internal
      ForeignKey.Action DeleteAction { get { return deleteAction; } }

      /// <summary>
      /// With index spec "A,B", parent "T" and parent spec "X,Y" this gives "FOREIGN KEY (A,B)
      /// REFERENCES T (X,Y)".
      /// </summary>
      internal
      string SqlText { get { return "FOREIGN KEY (" + indexSpec + ") REFERENCES "
                                  + parentTableName + " (" + parentIndexSpec + ")"; } }


      internal
      BlockStatement DeleteActionStatement { get { return deleteActionStatement; } }

      internal
      BlockStatement UpdateActionStatement { get { return updateActionStatement; } }


      /// <summary>
      /// Action statements are not checked; only the index, parent table and parent index must be
      /// set.
      /// </summary>
      internal
      bool IsValid { get { return (index != null
                                   && parentTable != null
                                   && parentIndex != null); } }

      internal
      Exception SetupException { get { return setupException; }
                                 set { setupException = value; } }


      internal
      void SetIndex(Index index) {
         this.index = index;
      }

      internal
      void SetParentTable(Table table) {
         parentTable = table;
      }

      internal
      void SetParentIndex(Index index) {
         parentIndex = index;
      }


      internal
      void SetDeleteActionStatement(BlockStatement blockStatement) {
         deleteActionStatement = blockStatement;
      }

      internal
      void SetUpdateActionStatement(BlockStatement blockStatement) {
         updateActionStatement = blockStatement;
      }


      #region Private members
      /// <summary>
      /// The behavior chosen for child rows when the parent row is updated or deleted.
      /// </summary>
      internal enum Action { Reject, SetNull, SetDefault, Cascade }

      private string name;
      private string indexSpec;
      private string parentTableName;
      private string parentIndexSpec;
      private ForeignKey.Action updateAction;
      private ForeignKey.Action deleteAction;
      private Exception setupException;
      

      private Index index;
      private Table parentTable;
      private Index parentIndex;
      private BlockStatement deleteActionStatement;
      private BlockStatement updateActionStatement;
      #endregion
   } // class ForeignKey
} // namespace Fenviria.TurboDBManaged
