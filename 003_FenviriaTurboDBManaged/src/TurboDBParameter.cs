/*
 * Provides the provider's command parameter, holding name, direction, size, precision, scale,
 * source column mapping and value. Its TurboDB data type is either set explicitly or inferred from
 * the assigned value, and the inferType flag tracks which applies. Every constructor first calls
 * Initialize to reset all fields, then applies its own type or value. A nested converter lets
 * design-time code serialize a parameter as a call to its widest constructor, and Clone copies
 * through the copy constructor.
 */
using System;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   [TypeConverter(typeof(TurboDBParameterConverter))]
   public sealed class TurboDBParameter : DbParameter, System.Data.IDbDataParameter, ICloneable {

      #region class TurboDBParameterConverter

      /// <summary>
      /// Lets a designer turn a parameter into an InstanceDescriptor so it can be recreated by a
      /// constructor call; other conversions go to the expandable base converter.
      /// </summary>
      internal sealed class TurboDBParameterConverter : ExpandableObjectConverter {
         public TurboDBParameterConverter() {
         }
         public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
               return true;
            else
               return base.CanConvertTo(context, destinationType);
         }
         public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType) {
            if (destinationType == null)
               throw new ArgumentException("Argument must not be null", "destinationType");
            if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor)) {
               return ConvertToInstanceDescriptor(value as TurboDBParameter);
            }
            else
               return base.ConvertTo(context, culture, value, destinationType);
         }

         private System.ComponentModel.Design.Serialization.InstanceDescriptor ConvertToInstanceDescriptor(TurboDBParameter p) {
            // The type list must match, in order, the constructor that takes
            // sourceColumnNullMapping; otherwise GetConstructor returns null and the descriptor
            // has no constructor.
            System.Type[] paramsTypes = new Type[] {
				typeof(string),
				typeof(TurboDBType),
				typeof(int),
				typeof(ParameterDirection),
				typeof(bool),
				typeof(byte),
				typeof(byte),
				typeof(string),
				typeof(bool),
				typeof(DataRowVersion),
				typeof(object)
			};
            // Values are listed in the same order as the types above, so the descriptor passes
            // each property into its matching constructor slot.
            object[] paramValues = new object[] {
				p.ParameterName,
				p.TurboDBType,
				p.Size,
				p.Direction,
				p.IsNullable,
				p.Precision,
				p.Scale,
				p.SourceColumn,
				p.SourceColumnNullMapping,
				p.SourceVersion,
				p.Value
			};
            ConstructorInfo ci = typeof(TurboDBParameter).GetConstructor(paramsTypes);
            return new System.ComponentModel.Design.Serialization.InstanceDescriptor(ci, paramValues);
         }
      }

      #endregion

      public TurboDBParameter() {
         this.Initialize(string.Empty, 0, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current);
      }

      public TurboDBParameter(TurboDBParameter source) {
         // Initialize resets the type to WideString and inferType to true, so the source's type
         // and flag are copied after it. The value is copied by field, which avoids re-inference,
         // and the same object reference ends up shared.
         this.Initialize(source.parameterName, source.size, source.direction, source.nullable, source.precision, source.scale, source.sourceColumn, source.rowVersion);
         this.SourceColumnNullMapping = source.sourceColumnNullMapping;
         this.value = source.value;
         this.dataType = source.dataType;
         this.inferType = source.inferType;
      }

      public TurboDBParameter(string parameterName, object value) {
         // The source column argument is the field itself, still holding its initializer value.
         // The value goes through the Value property, so its type is inferred.
         this.Initialize(parameterName, 0, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
         this.Value = value;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType) {
         this.Initialize(parameterName, 0, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
         // Setting TurboDBType turns off inference, so later Value assignments keep this type.
         this.TurboDBType = dbType;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType, bool isNullable) {
         this.Initialize(parameterName, 0, ParameterDirection.Input, isNullable, 0, 0, null, DataRowVersion.Current);
         this.TurboDBType = dbType;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType, int size) {
         this.Initialize(parameterName, size, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current);
         this.TurboDBType = dbType;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType, int size, string sourceColumn) {
         this.Initialize(parameterName, size, ParameterDirection.Input, false, 0, 0, sourceColumn, DataRowVersion.Current);
         this.TurboDBType = dbType;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) {
         this.Initialize(parameterName, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion);
         this.TurboDBType = dbType;
         // The value is stored directly; inference is already off because the type was just set.
         this.value = value;
      }

      public TurboDBParameter(string parameterName, TurboDBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, bool sourceColumnNullMapping, DataRowVersion sourceVersion, object value) {
         this.Initialize(parameterName, size, direction, isNullable, precision, scale, sourceColumn, sourceVersion);
         this.TurboDBType = dbType;
         this.sourceColumnNullMapping = sourceColumnNullMapping;
         this.value = value;
      }

      public override void ResetDbType() {
         // The type must be set before inferType is raised, because the TurboDBType setter clears
         // the flag.
         this.TurboDBType = TurboDBType.WideString;
         inferType = true;
      }

      public override bool SourceColumnNullMapping {
         get { return sourceColumnNullMapping; }
         set { sourceColumnNullMapping = value; }
      }

      public byte Precision {
         get { return this.precision; }
         set { this.precision = value; }
      }

      public byte Scale {
         get { return this.scale; }
         set { this.scale = value; }
      }

      public override int Size {
         get { return this.size; }
         set { this.size = value; }
      }

      [DbProviderSpecificTypeProperty(true)]
      [Category("Data")]
      public TurboDBType TurboDBType {
         get { return this.dataType; }
         set { this.dataType = value;  inferType = false; }
      }

      public override DbType DbType {
         // DbType reads the TurboDB type through the connection's mapping methods; setting it maps
         // back and, like TurboDBType, stops inference.
         get { return TurboDBConnection.MapTurboDBTypeToDbType(this.dataType); }
         set { this.dataType = TurboDBConnection.MapDbTypeToTurboDBType(value); inferType = false; }
      }

      public override ParameterDirection Direction {
         get { return this.direction; }
         set { this.direction = value; }
      }

      public override bool IsNullable {
         get { return this.nullable; }
         set { this.nullable = value; }
      }

      public override string ParameterName {
         get { return this.parameterName; }
         set { this.parameterName = value; }
      }

      public override string SourceColumn {
         get { return this.sourceColumn; }
         set { this.sourceColumn = value; }
      }

      public override DataRowVersion SourceVersion {
         get { return this.rowVersion; }
         set { this.rowVersion = value; }
      }

      [Category("Data")]
#pragma warning disable 672
      [TypeConverter(typeof(StringConverter))]
#pragma warning restore 672
      public override object Value {
         get { return this.value; }
         set {
            // Inference happens only while inferType is set and the value is non-null; assigning
            // null keeps the current type.
            if (value != null && inferType) {
               // A DateTime whose date falls in year 1 is taken as a time of day, e.g. new
               // DateTime(1, 1, 1, 14, 30, 0) becomes Time; other values map by their runtime
               // type.
               if (value is DateTime && ((DateTime)value).Date.Year == 1) this.dataType = TurboDBType.Time;
               else                                                       this.dataType = TurboDBConnection.MapTypeToTurboDBType(value.GetType());
            }
            this.value = value;
         }
      }

      object ICloneable.Clone() {
         return this.Clone();
      }

      public TurboDBParameter Clone() {
         // Goes through the copy constructor, so name, mapping settings, type and inference state
         // all carry over.
         return new TurboDBParameter(this);
      }

      /// <summary>
      /// Readable only inside the assembly. It stays true until a type is set explicitly, and
      /// ResetDbType sets it again.
      /// </summary>
      internal bool InferType {
         get { return inferType; }
      }

      /// <summary>
      /// Resets every field to the given settings, with WideString as the default type, a null
      /// value and inference turned on; the constructors call it before applying a type or value.
      /// </summary>
      private void Initialize(string parameterName, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion) {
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

      private string parameterName = string.Empty;		// Default to an empty string
      private string sourceColumn = string.Empty;		// Default to an empty string
      private byte precision;
      private byte scale;
      private int size;									// Zero means unknown
      private TurboDBType dataType;						// The TurboDBType of the parameter
      private ParameterDirection direction;				// Defaults to Input
      private bool nullable;								// Not Null by default
      private bool inferType;								// True if the data type will be inferred from the value
      private bool sourceColumnNullMapping;
      private DataRowVersion rowVersion;
      private object value;
   }
}
