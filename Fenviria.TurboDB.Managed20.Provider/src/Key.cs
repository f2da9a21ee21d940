/*
 * A Key is an ordered list of column indexes with a name and a primary flag, plus an Index object
 * attached later. KeyDefinitionList searches a table's keys, returning the first primary key or
 * the first key whose column sequence matches. Clones get their own column list but not the
 * attached Index.
 */
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
   internal class Key : ICloneable {

      internal
      Key(bool isPrimary) {
         this.isPrimary = isPrimary;
         columns = new List<int>(5);
      }


      internal
      Key(bool isPrimary, string name, params int[] columns) {
         this.isPrimary = isPrimary;
         this.name = name;
         this.columns = new List<int>(columns);
      }


      internal
      Key(Key source) {
         name = source.name;
         isPrimary = source.isPrimary;
         columns = new List<int>(source.columns);
      }


      internal 
      Key Clone() {
         return new Key(this);
      }


      #region ICloneable
      object ICloneable.Clone() {
         return new Key(this);
      }
      #endregion



      internal
      bool IsPrimary { get { return isPrimary; } }

      internal
      string Name { get { return name; } 
                    // Null is stored as an empty string, so Name never returns null.
                    set { 
                       if (value == null) name = "";
                       else name = value; 
                    } 
      }

      internal
      int ColumnCount { get { return columns.Count; } }

      /// <summary>
      /// Yields the indexes one by one, so callers cannot change the underlying list through this
      /// property.
      /// </summary>
      internal
      IEnumerable<int> Columns {
         get {
            foreach (int columnIndex in columns)
               yield return columnIndex;
         }
      }


      internal
      void AddColumn(int columnIndex) {
         columns.Add(columnIndex);
      }

      internal
      int GetColumnIndex(int i) {
         return columns[i];
      }

      internal
      int FindColumnIndex(int columnIndex) {
         return columns.IndexOf(columnIndex);
      }

      /// <summary>
      /// Order matters: columns (1,2) and (2,1) do not match. Name and primary flag are ignored.
      /// </summary>
      internal
      bool HasSameColumns(Key key) {
         bool hasSameColumns = true;
         if (columns.Count != key.columns.Count) hasSameColumns = false;
         else  {
            for (int i = 0; i < columns.Count; i++)
               if (columns[i] != key.columns[i]) {
                  hasSameColumns = false;
                  break;
               }
         }
         return hasSameColumns;
      }


      internal Index Index {
         get { return index; }
         set { index = value; }
      }

      #region Private members


      private string name = "";
      private bool isPrimary;
      private List<int> columns;
      private Index index;

      #endregion
   } // class Key


   internal class KeyDefinitionList : List<Key> {

      public KeyDefinitionList(int capacity) : base(capacity) { }


      public KeyDefinitionList(IEnumerable<Key> source) : base(source) { }


      /// <summary>
      /// Returns the first key flagged primary, or null when there is none.
      /// </summary>
      public Key FindPrimaryKey() {
         Key primaryKey = null;
         foreach (Key key in this)
            if (key.IsPrimary) {
               primaryKey = key;
               break;
            }
         return primaryKey;
      }


      /// <summary>
      /// Matches by column sequence only, so a non-primary key can be returned for a primary key
      /// argument.
      /// </summary>
      public Key FindKey(Key key) {
         Key foundKey = null;
         foreach (Key consideredKey in this)
            if (consideredKey.HasSameColumns(key)) {
               foundKey = consideredKey;
               break;
            }
         return foundKey;
}


   } // class KeyDefinitionList
} // namespace Fenviria.TurboDBManaged
