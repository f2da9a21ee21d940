/*
 * Provides three Field variants and an ordered collection of fields. RenameField is an alias: it
 * forwards its value reads, writes and comparisons to another Field but reports its own table and
 * column name. CalculatedField is read-only and recalculates its Expression before each value read
 * and comparison. ValueField wraps a DataValue that callers can replace. FieldList keeps fields in
 * order, can be frozen into a read-only view, finds fields by table and name, and generates names
 * that do not collide. Cloning differs by type: a RenameField clone shares the same base field,
 * while a CalculatedField clone calls Clone on its expression.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Fenviria.Utilities;


namespace Fenviria.TurboDBManaged {

    /// <summary>
    /// Alias over another Field. Only the table and column name belong to the alias. The value,
    /// domain and null state all come from baseField, so a write through the alias changes the
    /// underlying field.
    /// </summary>
    internal class RenameField : Field {

        internal RenameField( string tableName, string name, Field baseField ) {
            this.tableName = tableName;
            this.name = name;
            this.baseField = baseField;
        }


        /// <summary>
        /// Copy constructor used by Clone. The copy points at the same baseField instance instead
        /// of a clone of it, so both aliases read and write one underlying field.
        /// </summary>
        internal RenameField( RenameField source ) {
            this.tableName = source.tableName;
            this.name = source.name;
            this.baseField = source.baseField;
        }


        internal override Field Clone() {
            return new RenameField( this );
        }


        internal override string TableName {
            get { return tableName; }
        }


        internal override string Name {
            get { return name; }
        }


        #region override FieldBase

        public override Domain Domain {
            get { return baseField.Domain; }
        }


        public override bool IsDBNull {
            get { return baseField.IsDBNull; }
        }


        public override long GetLong( bool cast ) {
            return baseField.GetLong( cast );
        }


        public override string GetString( bool cast ) {
            return baseField.GetString( cast );
        }


        public override double GetDouble( bool cast ) {
            return baseField.GetDouble( cast );
        }


        public override DateTime GetDateTime( bool cast ) {
            return baseField.GetDateTime( cast );
        }


        public override Guid GetGuid( bool cast ) {
            return baseField.GetGuid( cast );
        }


        public override Blob GetBits( bool cast ) {
            return baseField.GetBits( cast );
        }


        public override void AssignTo( FieldBase targetValue, bool cast ) {
            baseField.AssignTo( targetValue, cast );
        }


        public override void SetToDBNull() {
            baseField.SetToDBNull();
        }


        public override void SetLong( long value, bool cast ) {
            baseField.SetLong( value, cast );
        }


        public override void SetString( string value, bool cast ) {
            baseField.SetString( value, cast );
        }


        public override void SetDouble( double value, bool cast ) {
            baseField.SetDouble( value, cast );
        }


        public override void SetDateTime( DateTime value, bool cast ) {
            baseField.SetDateTime( value, cast );
        }


        public override void SetGuid( Guid value, bool cast ) {
            baseField.SetGuid( value, cast );
        }


        public override void SetBits( Blob value, bool cast ) {
            baseField.SetBits( value, cast );
        }


        public override CompareResult CompareTo( FieldBase otherValue, CompareOptions options ) {
            return baseField.CompareTo( otherValue, options );
        }

        #endregion


        internal Field BaseField {
            get { return baseField; }
        }


        /// <summary>
        /// Delegated instead of returning tableName or name. A chain of RenameFields therefore
        /// reports the base names of the innermost field, while Name and TableName report the
        /// alias.
        /// </summary>
        internal override string BaseTableName {
            get { return baseField.BaseTableName; }
        }


        internal override string BaseName {
            get { return baseField.BaseName; }
        }


        private string tableName;
        private string name;
        private Field baseField;
    }


    /// <summary>
    /// Read-only column whose value is the result of an Expression. The expression is recalculated
    /// on each value access, so each read reflects the expression's inputs at the moment of the
    /// call.
    /// </summary>
    internal class CalculatedField : Field {

        internal CalculatedField( string tableName, string name, Expression expression ) {
            this.tableName = tableName;
            this.name = name;
            this.expression = expression;
        }


        /// <summary>
        /// Calls expression.Clone() instead of sharing the reference the way RenameField's copy
        /// constructor shares baseField.
        /// </summary>
        internal CalculatedField( CalculatedField source ) {
            this.tableName = source.tableName;
            this.name = source.name;
            this.expression = source.expression.Clone();
        }


        internal Expression Expression {
            get { return expression; }
        }


        internal override Field Clone() {
            return new CalculatedField( this );
        }


        internal override string TableName {
            get { return tableName; }
        }


        internal override string Name {
            get { return name; }
        }


        #region override FieldBase

        /// <summary>
        /// Unlike the value getters, reading Domain does not trigger Calculate.
        /// </summary>
        public override Domain Domain {
            get { return expression.Domain; }
        }


        public override bool IsDBNull {
            get {
                OnRecordNeeded();
                return expression.Value.IsDBNull;
            }
        }


        public override long GetLong( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetLong( cast );
        }


        public override string GetString( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetString( cast );
        }


        public override double GetDouble( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetDouble( cast );
        }


        public override DateTime GetDateTime( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetDateTime( cast );
        }


        public override Guid GetGuid( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetGuid( cast );
        }


        public override Blob GetBits( bool cast ) {
            OnRecordNeeded();
            return expression.Value.GetBits( cast );
        }


        /// <summary>
        /// Calculates first, then falls back to the inherited FieldBase implementation instead of
        /// delegating to expression.Value as the getters do.
        /// </summary>
        public override void AssignTo( FieldBase targetValue, bool cast ) {
            OnRecordNeeded();
            base.AssignTo( targetValue, cast );
        }


        /// <summary>
        /// Every setter, including SetToDBNull, throws a TurboDBException, so a calculated field
        /// can only be read or compared.
        /// </summary>
        public override void SetToDBNull() {
            ThrowReadOnlyException();
        }


        public override void SetLong( long value, bool cast ) {
            ThrowReadOnlyException();
        }


        public override void SetString( string value, bool cast ) {
            ThrowReadOnlyException();
        }


        public override void SetDouble( double value, bool cast ) {
            ThrowReadOnlyException();
        }


        public override void SetDateTime( DateTime value, bool cast ) {
            ThrowReadOnlyException();
        }


        public override void SetGuid( Guid value, bool cast ) {
            ThrowReadOnlyException();
        }


        public override void SetBits( Blob value, bool cast ) {
            ThrowReadOnlyException();
        }


        /// <summary>
        /// Recalculates first, so the comparison uses the current value and not the result of an
        /// earlier Calculate.
        /// </summary>
        public override CompareResult CompareTo( FieldBase otherValue, CompareOptions options ) {
            OnRecordNeeded();
            return expression.Value.CompareTo( otherValue, options );
        }

        #endregion

        /// <summary>
        /// Single hook run before each read and comparison; it evaluates the expression so that
        /// expression.Value is current.
        /// </summary>
        private void OnRecordNeeded() {
            expression.Calculate();
        }


        private void ThrowReadOnlyException() {
            throw new TurboDBException( "Cannot set value to calculated field" );
        }

        private string tableName;
        private string name;
        private Expression expression;
    }


    /// <summary>
    /// Field backed by the DataValue held in dataValue. Reads and writes go straight to that
    /// object, and the DataValue property lets callers swap the backing value without creating a
    /// new field.
    /// </summary>
    internal class ValueField : Field {

        internal ValueField( string tableName, string name, DataValue dataValue ) {
            this.tableName = tableName;
            this.name = name;
            this.dataValue = dataValue;
        }


        /// <summary>
        /// The copy is given the source's dataValue as it stands; no Clone is called on it here.
        /// </summary>
        internal ValueField( ValueField source ) {
            this.tableName = source.tableName;
            this.name = source.name;
            this.dataValue = source.dataValue;
        }

        
        internal override Field Clone() {
            return new ValueField( this );
        }


        internal DataValue DataValue {
            get { return dataValue; }
            set { dataValue = value; }
        }


        internal override string TableName {
            get { return tableName; }
        }


        internal override string Name {
            get { return name; }
        }


        #region override FieldBase

        public override Domain Domain {
            get { return dataValue.Domain; }
        }


        public override bool IsDBNull {
            get {
                OnRecordNeeded();
                return dataValue.IsDBNull;
            }
        }


        public override long GetLong( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetLong( cast );
        }


        public override string GetString( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetString( cast );
        }

        public override double GetDouble( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetDouble( cast );
        }


        public override DateTime GetDateTime( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetDateTime( cast );
        }


        public override Guid GetGuid( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetGuid( cast );
        }


        public override Blob GetBits( bool cast ) {
            OnRecordNeeded();
            return dataValue.GetBits( cast );
        }


        public override void SetToDBNull() {
            dataValue.SetToDBNull();
        }


        public override void SetLong( long value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetLong( value, cast );
        }


        public override void SetString( string value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetString( value, cast );
        }


        public override void SetDouble( double value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetDouble( value, cast );
        }


        public override void SetDateTime( DateTime value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetDateTime( value, cast );
        }


        public override void SetGuid( Guid value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetGuid( value, cast );
        }


        public override void SetBits( Blob value, bool cast ) {
            OnRecordNeeded();
            dataValue.SetBits( value, cast );
        }


        public override CompareResult CompareTo( FieldBase otherValue, CompareOptions options ) {
            return dataValue.CompareTo( otherValue, options );
        }

        #endregion

        private void OnRecordNeeded() {
        }

        private string tableName;
        private string name;
        private DataValue dataValue;
    }


    /// <summary>
    /// Represents an ordered collection of Field objects.
    /// </summary>
    internal class FieldList : System.Collections.ObjectModel.Collection<Field>, IFields {

        /// <summary>
        /// Returns a read-only version of the specified list.
        /// </summary>
        internal static FieldList ReadOnly( FieldList fieldList ) {
            // The read-only list holds the same Field instances as fieldList, not clones. Values
            // written through its fields still reach the originals; only list membership is
            // frozen.
            return new FieldList( fieldList, true );
        }


        /// <summary>
        /// Concatenates both lists in order, first then second. Fields are not cloned and
        /// duplicates are not removed, so a field in both lists appears twice. Each element of both
        /// IFields must be a Field, because the foreach casts each one.
        /// </summary>
        internal static FieldList CreateUnion( IFields fieldList1, IFields fieldList2 ) {
            FieldList ret = new FieldList();
            foreach( Field field in fieldList1 )
                ret.Add( field );
            foreach( Field field in fieldList2 )
                ret.Add( field );
            return ret;
        }


        /// <summary>
        /// Creates a new instance of the class FieldList.
        /// </summary>
        public FieldList() {
        }


        /// <summary>
        /// Creates a new instance of the class FieldList with the specified source.
        /// </summary>
        public FieldList( FieldList source ) {
            // Clones each field, so the new list holds its own Field objects. For a RenameField
            // clone, the base field is still shared.
            foreach( Field field in source )
                Add( field.Clone() );
        }


        /// <summary>
        /// Indexer to access the Field with the specified index.
        /// </summary>
        public new Field this[int index] {
            get {
                return Items[index];
            }
            set {
                // Only the setter checks the read-only state; reading by index works on read-only
                // lists.
                CheckWritable();
                Items[index] = value;
            }
        }


        /// <summary>
        /// Creates a copy of the FieldList.
        /// </summary>
        public FieldList Clone() {
            return new FieldList( this );
        }


        /// <summary>
        /// Adds the specified Field to the FieldList.
        /// </summary>
        /// <param name="value">The Field that is added to the FieldList.</param>
        /// <returns>The index of the Field in the FieldList.</returns>
        public new int Add( Field value ) {
            // Add, Insert, Remove and the indexer hide the Collection<Field> members with new
            // instead of overriding them. The read-only check therefore runs only when they are
            // called through a FieldList-typed reference.
            CheckWritable();
            base.Add( value );
            // Returns the index of the first element equal to value. That is the new slot unless
            // value was already present: adding field a to [a, b] stores it at index 2 but returns
            // 0.
            return Items.IndexOf( value );
        }


        /// <summary>
        /// Puts the specified Field in the FieldList at the specified position.
        /// </summary>
        /// <param name="index">The index of the position in the FieldList where the Field is to be put.</param>
        /// <param name="value">The Field that is to be put in the FieldList.</param>
        public new void Insert( int index, Field value ) {
            CheckWritable();
            base.Insert( index, value );
        }


        /// <summary>
        /// Removes the specified Field from the FieldList.
        /// </summary>
        /// <param name="value">The Field that is to be removed.</param>
        public new void Remove( Field value ) {
            CheckWritable();
            base.Remove( value );
        }


        /// <summary>
        /// Returns the first field in list order whose table name and column name both match. A
        /// null tableName or name matches any value, so Find(null, "Id") finds a column named Id in
        /// any table. Returns null when nothing matches or the list is empty.
        /// </summary>
        public Field Find( string tableName, string name ) {
            Field found = null;
            foreach( Field field in Items ) {
                if( ( tableName == null || tableName.IsTdbIdentifierEqual( field.TableName ) )
                    && ( name == null || name.IsTdbIdentifierEqual( field.Name ) ) ) {
                    found = field;
                    break;
                }
            }
            return found;
        }


        /// <summary>
        /// Appends _1, _2 and so on to the original name until no field of any table bears it.
        /// Example: with Total and Total_1 present, the loop tries Total, then Total_1, then
        /// returns Total_2. Each suffix replaces the previous one instead of stacking, and a name
        /// that is already free is returned unchanged.
        /// </summary>
        public string MakeUniqueName( string name ) {
            string result = name;
            int appendix = 0;
            while( Find( null, result ) != null ) {
                appendix += 1;
                result = string.Format( "{0}_{1}", name, appendix );
            }
            return result;
        }


        private void CheckWritable() {
            if( readOnly )
                throw new InvalidOperationException( "Field list is read-only");
        }


        /// <summary>
        /// Creates a new instance of the class FieldList with the specified source and read-only state.
        /// </summary>
        private FieldList( FieldList source, bool readOnly ) {
            // Copies the references first and sets readOnly only afterwards, because Add calls
            // CheckWritable and would throw if the flag were already set.
            foreach( Field field in source )
                Add( field );
            this.readOnly = readOnly;
        }

        private bool readOnly;
    }
}
