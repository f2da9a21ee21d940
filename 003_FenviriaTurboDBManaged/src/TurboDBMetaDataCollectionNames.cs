/*
 * Collects the schema collection names as string constants, so that all callers share one
 * spelling.
 */
using System;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Const values are copied into calling assemblies at compile time, so a changed value reaches
  /// other assemblies only after they are rebuilt.
  /// </summary>
  public static class TurboDBMetaDataCollectionNames {
    /// <summary>
    /// The field name differs from the string it holds, "MetaDataCollections".
    /// </summary>
    public const String MetaCollections = "MetaDataCollections";
    public const String DataTypes = "DataTypes";
    public const String DataSourceInformation = "DataSourceInformation";
    public const String ReservedWords = "ReservedWords";
    public const String Restrictions = "Restrictions";
    public const String Columns = "Columns";
    public const String ForeignKeys = "ForeignKeys";
    public const String ForeignKeyColumns = "ForeignKeyColumns";
    public const String IndexColumns = "IndexColumns";
    public const String Indexes = "Indexes";
    public const String ProcedureColumns = "ProcedureColumns";
    public const String ProcedureParameters = "ProcedureParameters";
    public const String Procedures = "Procedures";
    public const String Tables = "Tables";
  }
}
