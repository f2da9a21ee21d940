/*
 * Defines the contract every index definition fulfills. It describes the key level by level, from
 * 0 up to Length minus 1, giving each level's type, size, sort direction and flags, and it
 * supplies the total key size. It also covers SQL text, preparation against a table's columns,
 * binary storage through Read and Write, and coverage checks against other definitions.
 */
namespace Fenviria.TurboDBManaged {
	internal abstract class IndexDefinition {
		// Copying
		public abstract IndexDefinition Copy();

		/// <summary>
		/// This is the number of key levels. It bounds the level argument of the per-level methods.
		/// </summary>
		public abstract short Length { get; }
		
		public abstract TurboDBType GetColumnType(int level);
		public abstract bool IsLongAnsiString(int level);
		public abstract bool HasUndefFlag(int level);
		public abstract short GetItemSize(int level);
		public abstract bool IsDescending(int level);
		public abstract short GetKeySize();
		public abstract bool RefersTo(string columnName);
		public abstract void Parse(SqlParser parser);
		public abstract string SqlText { get; }
		public abstract void Prepare(ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices);
		/// <summary>
		/// Read and Write must use the same layout, since each advances pos past exactly what the
		/// other writes.
		/// </summary>
		public abstract void Read(PageSite storage, ref int pos);
		public abstract void Write(PageSite storage, bool longVector, ref int pos);
		// Specific methods
		public abstract bool Covers(IndexDefinition definition);
	}
}
