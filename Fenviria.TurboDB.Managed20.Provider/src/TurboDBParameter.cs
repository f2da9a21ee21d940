/*
 * Holds one command parameter's name, value, direction, size and source-column mapping, with its
 * column type kept as a TurboDBType. Until a type is set through TurboDBType or DbType, each
 * non-null Value assignment infers the type from the value through
 * TurboDBConnection.MapTypeToTurboDBType. Setting a type turns inference off, and ResetDbType
 * turns it back on. DbType has no field of its own and is translated to and from dataType by the
 * connection's mapping helpers. The constructors share Initialize, which resets every field, and
 * Clone copies through the copy constructor.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Fenviria.TurboDBManaged
{
    public sealed class TurboDBParameter : DbParameter, IDbDataParameter, IDataParameter, ICloneable
    {
        #region Protected Fields

        private string parameterName = "";
        private byte precision;
        private byte scale;
        private int size;
        private TurboDBType dataType;
        private ParameterDirection direction;
        private bool nullable;
        string sourceColumn = "";
        bool inferType;

        bool sourceColumnNullMapping;
        DataRowVersion rowVersion;
        object value;

        #endregion
        #region Construction and Destruction

        public TurboDBParameter()
        {
            Initialize("", 0, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current);
        }
        
        public TurboDBParameter(TurboDBParameter source)
        {
            // Initialize resets inferType, dataType and value, so the fields it does not take are
            // copied afterwards; the value object is shared by reference, not cloned.
            Initialize(source.parameterName, source.size, source.direction, source.nullable, source.precision, source.scale, source.sourceColumn, source.rowVersion);
            this.sourceColumnNullMapping = source.sourceColumnNullMapping;
            this.value = source.value;
            this.dataType = source.dataType;
            this.inferType = source.inferType;
        }

        public TurboDBParameter(string parameterName, object value)
        {
            // sourceColumn here is the field, already "" from its initializer, so the source
            // column is empty rather than null as in the parameterless constructor. Value goes
            // through its setter with inference on, so 5 gives Integer, 5L gives LargeInt and "x"
            // gives String.
            Initialize(parameterName, 0, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
            this.Value = value;
        }
        
        public TurboDBParameter(string parameterName, TurboDBType dbType)
        {
            Initialize(parameterName, 0, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
            // Assigning the type after Initialize turns inference off, so later Value assignments
            // keep this type.
            this.TurboDBType = dbType;
        }
                
        public TurboDBParameter(string parameterName, TurboDBType dbType, bool isNullable)
        {
            Initialize(parameterName, 0, ParameterDirection.Input, isNullable, 0, 0, null, DataRowVersion.Current);
            this.TurboDBType = dbType;
        }
                
        public TurboDBParameter(string parameterName, TurboDBType dbType, int size)
        {
            Initialize(parameterName, size, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current);
            this.TurboDBType = dbType;
        }
        
        public TurboDBParameter(string parameterName, TurboDBType dbType, int size, string sourceColumn)
        {
            Initialize(parameterName, size, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
            this.TurboDBType = dbType;
        }

        public TurboDBParameter(string parameterName, TurboDBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            Initialize(parameterName, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion);
            this.TurboDBType = dbType;
            // The value is stored directly, bypassing the Value setter; inference is already off
            // after the TurboDBType assignment.
            this.value = value;
        }

        public TurboDBParameter(string parameterName, TurboDBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, bool sourceColumnNullMapping, DataRowVersion sourceVersion, object value)
        {
            Initialize(parameterName, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion);
            this.TurboDBType = dbType;
            this.sourceColumnNullMapping = sourceColumnNullMapping;
            this.value = value;
        }

        #endregion

        #region DbParameter members

        // Resets the TurboDBType of this parameter to TurboDBType.WideString
        public override void ResetDbType()
        {
            // Order matters: the TurboDBType setter clears inferType, so it is set back to true
            // afterwards.
            this.TurboDBType = TurboDBType.WideString;
            inferType = true;
        }

        public override bool SourceColumnNullMapping
        {
            get { return sourceColumnNullMapping; }
            set { sourceColumnNullMapping = value; }
        }

        #endregion


        #region IDbDataParameter Members

        public byte Precision
        {
            get { return this.precision; }
            set { this.precision = value; }
        }

        public byte Scale
        {
            get { return this.scale; }
            set { this.scale = value; }
        }

        public override int Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        #endregion

        #region IDataParameter Members

        public TurboDBType TurboDBType
        {
            get { return dataType; }
            set { dataType = value; inferType = false; }
        }

        public override DbType DbType
        {
            // Round trips can change the type: setting AnsiStringFixedLength stores String and
            // reads back as AnsiString. Setting a DbType the mapper rejects, such as UInt64,
            // throws and leaves dataType unchanged.
            get { return TurboDBConnection.MapTurboDBTypeToDbType(dataType); }
            set { dataType = TurboDBConnection.MapDbTypeToTurboDBType(value); inferType = false; }
        }

        public override ParameterDirection Direction
        {
            get { return this.direction; }
            set { this.direction = value; }
        }

        public override bool IsNullable
        {
            get { return this.nullable; }
            set { this.nullable = value; }
        }

        public override string ParameterName
        {
            get { return this.parameterName; }
            set { this.parameterName = value; }
        }

        public override string SourceColumn
        {
            get { return this.sourceColumn; }
            set { this.sourceColumn = value; }
        }

        public override DataRowVersion SourceVersion
        {
            get { return this.rowVersion; }
            set { this.rowVersion = value; }
        }

        public override object Value
        {
            get { return this.value; }
            set {
                // Inference runs only for non-null values while inferType is true, and null keeps
                // the current type. A DateTime in year 1 counts as a time of day: new
                // DateTime(1,1,1,14,30,0) gives Time, while DateTime.Now gives DateTime. An
                // unmappable type such as decimal throws before the value is stored.
                if (value != null && inferType) {
                    if (value is DateTime && ((DateTime)value).Date.Year == 1)
                        this.dataType = TurboDBType.Time;
                    else
                        this.dataType = TurboDBConnection.MapTypeToTurboDBType(value.GetType());
                }
                this.value = value;
            }
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        public TurboDBParameter Clone()
        {
            return new TurboDBParameter(this);
        }

        #endregion

        #region Internal Properties

        internal bool InferType
        {
            get { return inferType; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets every field, including dataType to WideString and inferType to true, so type or
        /// value settings must be applied after this call.
        /// </summary>
        private void Initialize(string parameterName, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion)
        {
            this.parameterName = parameterName;
            this.dataType = TurboDBType.WideString;
            this.nullable = isNullable;
            this.size = size;
            this.direction = direction;
            this.precision = precision;
            this.scale = scale;
            this.sourceColumn = sourceColumn;
            this.rowVersion = sourceVersion;
            this.value = null;
            this.inferType = true;
        }

        #endregion

    }
}
