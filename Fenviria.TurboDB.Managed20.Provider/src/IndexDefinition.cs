/*
 * Describes indexes in general through IndexDefinition and implements a full-text variant.
 * FulltextIndexDefinition identifies its indexed columns either by name, when built by a
 * constructor, or by number, when loaded with Read. Prepare derives whichever form is missing and
 * checks that the named dictionary table has the required layout. The key has a fixed two-level
 * shape. Read and Write move the column numbers, dictionary name and option flags to and from page
 * storage in the same order.
 */
namespace Fenviria.TurboDBManaged {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Fenviria.Utilities;


    /// <summary>On-line index definition.</summary>
    internal abstract class IndexDefinition {

        public abstract IndexDefinition Copy();

        public abstract short Length { get; }

        /// <summary>
        /// level selects one component of the key, from 0 to Length - 1, as
        /// FulltextIndexDefinition's switch statements show.
        /// </summary>
        public abstract TurboDBType GetColumnType( int level );

        public abstract bool IsLongAnsiString( int level );

        public abstract bool HasUndefFlag( int level );

        public abstract short GetItemSize( int level );

        public abstract bool IsDescending( int level );

        public abstract short GetKeySize();

        public abstract bool RefersTo( string columnName );

        public abstract void Parse( SqlParser parser );

        public abstract string SqlText { get; }

        public abstract void Prepare( ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices );

        public abstract void Read( PageSite storage, ref int pos );

        public abstract void Write( PageSite storage, bool longVector, ref int pos );

        public abstract bool Covers( IndexDefinition definition );
    }


    internal class FulltextIndexDefinition : IndexDefinition {

        #region enums

        [Flags]
        private enum FulltextIndexOptions {
            AutoUpdate = 0x0001
        }

        #endregion


        #region construction
        /// <summary>
        /// Construction
        /// </summary>
        public FulltextIndexDefinition() {
        }


        /// <summary>
        /// Only names are known here. indexedColumnNos stays null until Prepare resolves it, and
        /// Write needs those numbers.
        /// </summary>
        public FulltextIndexDefinition( string dictionaryTableName, IEnumerable<string> indexedColumnNames, bool autoUpdate ) {
            this.dictionaryTableName = dictionaryTableName;
            this.indexedColumnNos = null;
            this.indexedColumnNames = new List<string>( indexedColumnNames );
            options = 0;
            if( autoUpdate )
                options |= (short)FulltextIndexOptions.AutoUpdate;
        }


        public FulltextIndexDefinition( FulltextIndexDefinition source ) {
            this.dictionaryTableName = source.dictionaryTableName;
            this.options = source.options;
            if( source.indexedColumnNos != null )
                this.indexedColumnNos = (short[])source.indexedColumnNos.Clone();
            else
                this.indexedColumnNos = null;
            if( source.indexedColumnNames != null )
                this.indexedColumnNames = new List<string>( source.indexedColumnNames );
            else
                this.indexedColumnNames = null;
        }
        #endregion


        public bool AutoUpdate {
            // Tests the AutoUpdate bit of options. Other bits loaded by Read are written back by
            // Write but ignored here.
            get { return ( options & (short)FulltextIndexOptions.AutoUpdate ) == (short)FulltextIndexOptions.AutoUpdate; }
        }


        public string DictionaryTableName {
            get { return dictionaryTableName; }
        }


        /// <summary>
        /// Counts names, so for a definition loaded by Read it works only after Prepare has filled
        /// indexedColumnNames.
        /// </summary>
        public int ColumnCount {
            get { return indexedColumnNames.Count; }
        }


        public string GetColumnName( int index ) {
            return indexedColumnNames[index];
        }


        public short GetColumnIndex( int index ) {
            return indexedColumnNos[index];
        }


        #region override IndexDefinition
        public override IndexDefinition Copy() {
            return new FulltextIndexDefinition( this );
        }


        public override short Length {
            get { return 2; }
        }


        /// <summary>
        /// Key layout: level 0 is a 4-byte AutoInc value and level 1 a 2-byte SmallInt (see
        /// GetItemSize). Together they make the 6 bytes returned by GetKeySize.
        /// </summary>
        public override TurboDBType GetColumnType( int level ) {
            switch( level ) {
                case 0:
                    return TurboDBType.AutoInc;
                case 1:
                    return TurboDBType.SmallInt;
                default:
                    throw new ArgumentOutOfRangeException( "level" );
            }
        }


        public override bool IsLongAnsiString( int level ) {
            return false;
        }


        public override bool HasUndefFlag( int level ) {
            return false;
        }


        public override short GetItemSize( int level ) {
            switch( level ) {
                case 0:
                    return 4;
                case 1:
                    return 2;
                default:
                    throw new ArgumentOutOfRangeException( "level" );
            }
        }


        public override bool IsDescending( int level ) {
            return false;
        }


        public override short GetKeySize() {
            return 6;
        }


        public override bool RefersTo( string columnName ) {
            return false;
        }


        public override void Parse( SqlParser parser ) {
        }


        /// <summary>
        /// Example: columns Title and Body with dictionary Words give "([Title], [Body]) DICTIONARY
        /// [Words]". Names are placed inside the brackets as they are.
        /// </summary>
        public override string SqlText {
            get {
                StringBuilder result = new StringBuilder( "(" );
                for( int i = 0; i < indexedColumnNames.Count; i++ ) {
                    if( i > 0 )
                        result.Append( ", " );
                    result.Append( string.Format( "[{0}]", indexedColumnNames[i] ) );
                }
                result.Append( string.Format( ") DICTIONARY [{0}]", dictionaryTableName ) );
                return result.ToString();
            }
        }


        /// <summary>
        /// When names are missing, as after Read, they are taken from columnDefinitions by number.
        /// When numbers are missing, as after the name-based constructor, they come from
        /// FindColumnIndex. The dictionary table is then looked up and validated on every call,
        /// even when both column forms are already known.
        /// </summary>
        public override void Prepare( ColumnDefinitionList columnDefinitions, FieldList context, ICatalogServices catalogServices ) {

            // Determine column names or numbers.
            if( indexedColumnNames == null ) {
                indexedColumnNames = new List<string>( indexedColumnNos.Length );
                for( int i = 0; i < indexedColumnNos.Length; i++ )
                    indexedColumnNames.Add( columnDefinitions[indexedColumnNos[i]].Name );
            }
            else if( indexedColumnNos == null ) {
                indexedColumnNos = new short[indexedColumnNames.Count];
                for( int i = 0; i < indexedColumnNames.Count; i++ )
                    indexedColumnNos[i] = columnDefinitions.FindColumnIndex( indexedColumnNames[i] );
            }

            // Is specified dictionary table valid?
            Table dictionaryTable = catalogServices.GetTable( dictionaryTableName, true );
            if( dictionaryTable == null )
                throw new TurboDBException( "Dictionary table '{0}' not found.", null, dictionaryTableName );
            // Three columns? 1st string, 2nd byte, 3rd AutoInc, Indication on 1st column?
            if( dictionaryTable.ColumnCount < 3
                || !( dictionaryTable.ColumnDefinitions[0] is StringColumnDefinition )
                || dictionaryTable.ColumnDefinitions[1].ColumnType != TurboDBType.Byte
                || dictionaryTable.RecordIdColDef == null
                || dictionaryTable.IndicationIndex == null )
                throw new TurboDBException( "Table '{0}' is not a valid dictionary table (1st column string, 2nd column byte, 3rd column AutoInc with indication on 1st column).", null, dictionaryTable.Name );
        }


        /// <summary>
        /// Storage layout: an Int16 column count, then one Int16 per column holding the 1-based
        /// column number, then the dictionary name, then the Int16 options. Column numbers are made
        /// 0-based here, so a stored 1 becomes column 0.
        /// </summary>
        public override void Read( PageSite storage, ref int pos ) {
            short columnCount = storage.GetInt16( ref pos );
            indexedColumnNos = new short[columnCount];
            for( int i = 0; i < columnCount; i++ )
                indexedColumnNos[i] = (short)( storage.GetInt16( ref pos ) - 1 );
            dictionaryTableName = storage.GetWPAnsiString( ref pos );
            options = storage.GetInt16( ref pos );
        }


        /// <summary>
        /// Mirrors Read in the same order, adding 1 back to each column number. It requires
        /// indexedColumnNos, so a definition created from names must be prepared first.
        /// </summary>
        public override void Write( PageSite storage, bool longVector, ref int pos ) {
            storage.SetInt16( ref pos, (short)indexedColumnNos.Length );
            for( int i = 0; i < indexedColumnNos.Length; i++ )
                storage.SetInt16( ref pos, (short)( indexedColumnNos[i] + 1 ) );
            storage.SetWPAnsiString( ref pos, dictionaryTableName, dictionaryTableName.Length );
            storage.SetInt16( ref pos, options );
        }


        public override bool Covers( IndexDefinition definition ) {
            // no full text indexes allowed in foreign keys
            return false;
        }
        #endregion


        #region private vars
        private string dictionaryTableName;
        private List<string> indexedColumnNames;
        private short[] indexedColumnNos;
        private short options;
        #endregion
    }
}
