/*
 * Declares the catalog services a table relies on: the normal and temporary tablespaces, an SQL
 * parser, session services, table lookup by name for reading or writing, and setup, linking and
 * checking of links and foreign keys. The check and adjust calls receive a record's bytes from
 * before and after a change.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
  /// <summary>
  /// Summary description for ICatalogServices
  /// </summary>
  interface ICatalogServices {
    Tablespace Tablespace { get; }
    Tablespace TempTablespace { get; }
    SqlParser GetParser();
    ISessionServices SessionServices { get; }
    Table GetTable(string name, bool forWriting);
    void LinkTable(Table table, ForeignKey foreignKey, bool force);
    void LinkTable(Table table, LinkColumnDefinition linkColDef, bool force);
    void SetupLink(Table table, LinkColumnDefinition linkColumnDefinition);
    void SetupForeignKey(Table table, ForeignKey foreignKey);
    void CheckForeignKeys(Table table, byte[] prevRecord, byte[] newRecord);
    void AdjustForeignKeys(Table table, byte[] prevRecord, byte[] newRecord);
  }
}
