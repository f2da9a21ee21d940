/*
 * Keeps a command's parameters in an ordered list and finds them by position or by name. When
 * names are compared, a leading ':' or '@' on either the stored or the searched name is ignored.
 * Name lookups go through IndexOf, which validates the name, and FindName, which turns a missing
 * name into an exception. The DbParameterCollection overrides route to the typed indexers, and the
 * copy constructor copies the list of references, not the parameter objects.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   public sealed class TurboDBParameterCollection : DbParameterCollection {

      internal TurboDBParameterCollection() {
         // The list starts with room for 100 entries; this is only initial capacity, not a limit.
         items = new List<TurboDBParameter>(100);
      }

      internal TurboDBParameterCollection(TurboDBParameterCollection source) {
         items = new List<TurboDBParameter>(source.items);
      }

      public TurboDBParameter Add(TurboDBParameter value) {
         // This overload checks the name before adding and rejects null, empty and a bare prefix
         // character.
         AssertParameterNameValid(value.ParameterName);

         this.items.Add(value);
         // Returns the added parameter by reading the last slot back.
         return this[this.items.Count - 1];
      }

      public TurboDBParameter Add(string parameterName, TurboDBType turboDBType) {
         this.items.Add(new TurboDBParameter(parameterName, turboDBType));
         return this[this.items.Count - 1];
      }

      public TurboDBParameter Add(string parameterName, TurboDBType turboDBType, int size) {
         this.items.Add(new TurboDBParameter(parameterName, turboDBType, size));
         return this[this.items.Count - 1];
      }

      public TurboDBParameter Add(string parameterName, TurboDBType turboDBType, int size, string sourceColumn) {
         TurboDBParameter param = new TurboDBParameter(parameterName, turboDBType);
         param.Size = size;
         param.SourceColumn = sourceColumn;
         this.items.Add(param);
         return this[this.items.Count - 1];
      }

      public override void AddRange(Array values) {
         // Each element is cast to TurboDBParameter, so an element of another type throws, and the
         // elements before it stay added.
         foreach (TurboDBParameter param in values)
            this.items.Add(param);
      }

      public override bool Contains(string parameterName) {
         return (this.IndexOf(parameterName) >= 0);
      }

      protected override DbParameter GetParameter(int index) {
         return this[index];
      }

      protected override DbParameter GetParameter(string parameterName) {
         return this[parameterName];
      }

      protected override void SetParameter(int index, DbParameter value) {
         this[index] = (TurboDBParameter)value;
      }

      protected override void SetParameter(string parameterName, DbParameter value) {
         this[parameterName] = (TurboDBParameter)value;
      }

      public override int IndexOf(string parameterName) {
         // Validation runs first, so the first-character check below always has a character to
         // read in the searched name.
         AssertParameterNameValid(parameterName);

         int result = -1;
         for (int index = 0; index < items.Count; index++) {
            int storedPrefixLength = 0;
            // A stored or searched name that starts with ':' or '@' has that one character
            // skipped, e.g. stored '@Id' and searched ':Id' both compare as 'Id' through the
            // identifier comparison.
            if (items[index].ParameterName[0] == ':' ||
               items[index].ParameterName[0] == '@') storedPrefixLength = 1;
            int searchedPrefixLength = 0;
            if (parameterName[0] == ':' || parameterName[0] == '@') searchedPrefixLength = 1;
            if (StringExtensions.IsTdbIdentifierEqual(items[index].ParameterName, storedPrefixLength, items[index].ParameterName.Length - storedPrefixLength,
                                                      parameterName, searchedPrefixLength, parameterName.Length - searchedPrefixLength)) {
               // The first match wins, so if two parameters share a name, the later ones can be
               // reached only by position.
               result = index;
               break;
            }
         }
         return result;
      }

      public override void RemoveAt(string parameterName) {
         // FindName throws when the name is not present, so nothing is removed in that case.
         this.items.RemoveAt(this.FindName(parameterName));
      }

      #region IList Members

      public override int Add(object value) {
         this.items.Add((TurboDBParameter)value);
         return this.items.Count - 1;
      }

      public override void Clear() {
         this.items.Clear();
      }

      public override bool Contains(object value) {
         return this.items.Contains((TurboDBParameter)value);
      }

      public override int IndexOf(object value) {
         return this.items.IndexOf((TurboDBParameter)value);
      }

      public override void Insert(int index, object value) {
         this.items.Insert(index, (TurboDBParameter)value);
      }

      public override bool IsFixedSize {
         get { return true; }
      }

      public override bool IsReadOnly {
         get { return false; }
      }

      public override void Remove(object value) {
         this.items.Remove((TurboDBParameter)value);
      }

      public override void RemoveAt(int index) {
         this.items.RemoveAt(index);
      }

      #endregion

      #region ICollection Members

      public override void CopyTo(Array array, int index) {
         ((System.Collections.ICollection)this.items).CopyTo(array, index);
      }

      public override int Count {
         get { return this.items.Count; }
      }

      public override bool IsSynchronized {
         get { return false; }
      }

      public override object SyncRoot {
         get { return null; }
      }

      #endregion

      #region IEnumerable Members

      public override System.Collections.IEnumerator GetEnumerator() {
         return this.items.GetEnumerator();
      }

      #endregion

      public TurboDBParameter this[int index] {
         get { return this.items[index]; }
         set { this.items[index] = value; }
      }

      public TurboDBParameter this[string parameterName] {
         get { return this.items[this.FindName(parameterName)]; }
         set { this.items[this.FindName(parameterName)] = value; }
      }

      /// <summary>
      /// Goes through the validating Add overload, so the name is checked and the type is inferred
      /// from the value.
      /// </summary>
      public void AddWithValue(string parameterName, object value) {
         this.Add(new TurboDBParameter(parameterName, value));
      }

      private void AssertParameterNameValid(string parameterName) {
         // A valid name has at least one character after any leading ':' or '@', e.g. ':' alone is
         // rejected while ':a' passes.
         if (string.IsNullOrEmpty(parameterName) || (parameterName.Length == 1 && (parameterName[0] == ':' || parameterName[0] == '@')))
            throw new ArgumentException(string.Format("Parameter name '{0}' is not valid.", parameterName));
      }

      private int FindName(string parameterName) {
         // An empty name yields -1 here, before IndexOf would reject it.
         if (parameterName.Length <= 0)
            return -1;
         int tmp = IndexOf(parameterName);
         if (tmp < 0)
            throw new TurboDBException(string.Format("Parameter '{0}' not found in collection", parameterName));
         return tmp;
      }

      private List<TurboDBParameter> items;
   }
}
