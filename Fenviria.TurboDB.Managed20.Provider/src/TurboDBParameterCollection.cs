using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Fenviria.TurboDBManaged {
	public sealed class TurboDBParameterCollection : DbParameterCollection {
		#region Construction 

		internal TurboDBParameterCollection() {
			// The initial capacity of 100 only presizes the list; it sets no limit on the count.
			items = new List<TurboDBParameter>(100);
		}

		/// <summary>
		/// The list is copied, so adding or removing here does not affect the source collection,
		/// but the parameter objects themselves are shared.
		/// </summary>
		internal TurboDBParameterCollection(TurboDBParameterCollection source) {
			items = new List<TurboDBParameter>(source.items);
		}

		#endregion

		#region Public Interface

		/// <summary>
		/// Add a TurboDBParameter. 
		/// The TurboDBParameter will be bound to a new CommandParameter created in Prepare().
		/// </summary>
		public TurboDBParameter Add(TurboDBParameter value) {
			// Only this overload checks the name; the other Add overloads, AddRange and
			// Add(object) accept any name, including an empty one.
			AssertParameterNameValid(value.ParameterName);
			items.Add(value);
			return this[items.Count - 1];
		}

		/// <summary>
		/// Add a TurboDBParameter by name and type. 
		/// The TurboDBParameter will be bound to a new CommandParameter created in Prepare().
		/// </summary>
		public TurboDBParameter Add(string parameterName, TurboDBType turboDBType) {
			items.Add(new TurboDBParameter(parameterName, turboDBType));
			return this[items.Count - 1];
		}

		/// <summary>
		/// Add a TurboDBParameter by name and type and size. 
		/// The TurboDBParameter will be bound to a new CommandParameter created in Prepare().
		/// </summary>
		public TurboDBParameter Add(string parameterName, TurboDBType turboDBType, int size) {
			items.Add(new TurboDBParameter(parameterName, turboDBType, size));
			return this[items.Count - 1];
		}


		/// <summary>
		/// Creates a new TurboDBParameter, initializes size and source column, and adds it. 
		/// The TurboDBParameter will be bound to a new CommandParameter created in Prepare().
		/// </summary>
		public TurboDBParameter Add(string parameterName, TurboDBType turboDBType, int size, string sourceColumn) {
			TurboDBParameter p = new TurboDBParameter(parameterName, turboDBType);
			p.Size = size;
			p.SourceColumn = sourceColumn;
			items.Add(p);
			return this[items.Count - 1];
		}


		/// <summary>
		/// Add a array of TurboDBParameters. 
		/// </summary>
		public override void AddRange(Array values) {
			// Every element must be a TurboDBParameter, or the cast throws InvalidCastException
			// partway through and the earlier elements stay added.
			foreach (TurboDBParameter p in values) {
				items.Add(p);
			}
		}

		public override bool Contains(string parameterName) {
			return (IndexOf(parameterName) >= 0);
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
			// throws ArgumentException if its not valid
			AssertParameterNameValid(parameterName);
			// Stays -1 when nothing matches; callers test for a negative result.
			int idx = -1;
			for (int i = 0; i < items.Count; i++) {
				int l = 0; // offset
				int r = 0; // offset
				// Reading index 0 assumes every stored name is non-empty; an entry added without
				// the name check and with an empty name throws here.
				if ((items[i].ParameterName[0] == ':') || (items[i].ParameterName[0] == '@')) {
					l = 1;
				}
				if ((parameterName[0] == ':') || (parameterName[0] == '@')) {
					r = 1;
				}
				// Compares the names with their prefixes skipped, so "@id" and ":id" compare as
				// "id" against "id".
				if ((Utilities.StringExtensions.IsTdbIdentifierEqual(items[i].ParameterName, l, items[i].ParameterName.Length - l, parameterName, r, parameterName.Length - r))) {
					idx = i;
					break;
				}
			}
			return idx;
		}

		/// <summary>
		/// Removes the TurboDBParameter with the given name from the collection.
		/// </summary>
		public override void RemoveAt(string parameterName) {
			// FindName throws TurboDBException for an unknown name, so nothing is removed
			// silently.
			items.RemoveAt(FindName(parameterName));
		}
		#endregion

		#region DbParameterCollection (abstract members)

		public override int Add(object value) {
			 items.Add((TurboDBParameter)value);
			 return items.Count - 1;
		}

		public override void Clear() {
			items.Clear();
		}

		public override bool Contains(object value) {
			return items.Contains((TurboDBParameter)value);
		}

		public override int IndexOf(object value) {
			return items.IndexOf((TurboDBParameter)value);
		}

		public override void Insert(int index, object value) {
			 items.Insert(index, (TurboDBParameter)value);
		}

		/// <summary>
		/// Reports true even though Add, Insert and Remove all change the count.
		/// </summary>
		public override bool IsFixedSize { 
			get {return true;}
		}

		public override bool IsReadOnly {
			get {return false;}
		}

		public override void Remove(object value) {
			items.Remove((TurboDBParameter)value);
		}

		public override void RemoveAt(int index) {
			items.RemoveAt(index);
		}

		public override void CopyTo(Array array, int index) {
			((System.Collections.ICollection)items).CopyTo(array, index);
		}

		public override int Count {
			get {return items.Count;}
		}
		
		public override bool IsSynchronized {
			get {return false;}
		}

		public override object SyncRoot {
			// Returns null, so callers cannot lock on SyncRoot.
			get {return null;}
		}

		public override System.Collections.IEnumerator GetEnumerator() {
			return items.GetEnumerator();
		}
		#endregion

		#region New Members

		public TurboDBParameter this[int index] {
			get {return items[index];}
			set {items[index] = value;}
		}

		public TurboDBParameter this[string parameterName] {
			get {
				return items[FindName(parameterName)];
			}
			set {
				items[FindName(parameterName)] = value;
			}
		}

		/// <summary>
		/// like Add(String name, SqlDbType type) except the type is inferred from the value parameter
		/// </summary>
		public void AddWithValue(string parameterName, Object value) {
			Add(new TurboDBParameter(parameterName, value));
		}

		private List<TurboDBParameter> items;

		private void AssertParameterNameValid(string parameterName) {
			// A lone ':' or '@' is rejected because nothing would remain after the prefix is
			// stripped.
			if (string.IsNullOrEmpty(parameterName) || (parameterName.Length == 1 && (parameterName[0] == ':' || parameterName[0] == '@'))) {
				throw new System.ArgumentException(string.Format("Parameter name '{0}' is not valid.", parameterName));
			}
		}


		/// <summary>
		/// Finds Index by matching the C# name of the parameter.
		/// </summary>
		/// <param name="parameterName">driver specific name of the parameter, ie: ":something"</param>
		/// <returns>Index into the collection</returns>
		private int FindName(string parameterName) {
			// An empty name returns -1, which then makes the indexer throw
			// ArgumentOutOfRangeException; a null name throws NullReferenceException here.
			if (parameterName.Length <= 0)  {
				return -1;
			}

			int idx = IndexOf(parameterName);
			if (idx < 0) {
				throw new TurboDBException(string.Format("Parameter '{0}' not found in collection", parameterName));
			}

			return idx;
		}
		#endregion

	}
}
