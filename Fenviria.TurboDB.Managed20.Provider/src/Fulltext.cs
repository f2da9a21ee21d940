/*
 * Evaluates full-text search expressions. FullTextSearchConditionParser tokenizes a query string
 * and builds a tree from three node types: FullTextAtom for a single word pattern, FulltextTerm
 * for words joined by '/' or a word prefixed with '-', and FullTextSearchCondition for several
 * terms in sequence. A tree is evaluated in one of two ways. Evaluate fills a RowSet bitmap with
 * one bit per record in bulk, while FindNext steps through matching record numbers one at a time
 * and TestRecord checks the remaining terms. TextParser separately splits plain text into runs of
 * letters.
 */
namespace Fenviria.TurboDBManaged {

    using System;
    using System.Text;
    using System.Collections;
    using System.Collections.Generic;
    using Fenviria.Utilities;


    /// <summary>
    /// Bitmap over a table's records. Record numbers are 1-based, so record n is bit n - 1: with
    /// countRecords 10, records 1 to 10 map to bits 0 to 9, and Add(0) or Add(11) throws from
    /// BitArray.
    /// </summary>
    internal class RowSet {

        public RowSet( int countRecords ) {
            hitList = new BitArray( countRecords );
        }


        public RowSet( RowSet source ) {
            hitList = (BitArray) source.hitList.Clone();
        }


        public RowSet Clone() {
            return new RowSet( this );
        }


        public int Length {
            get { return hitList.Length; }
        }


        /// <summary>
        /// Counts set bits with a linear scan, so the cost depends on Length, not on the number of
        /// hits.
        /// </summary>
        public int CalcCount() {
            int result = 0;
            for( int i = 0; i < hitList.Count; i++ )
                if( hitList[i] )
                    result += 1;
            return result;
        }


        /// <summary>
        /// Stops at the first set bit; a set of length zero counts as empty.
        /// </summary>
        public bool IsEmpty() {
            bool result = true;
            for( int i = 0; i < hitList.Count; i++ )
                if( hitList[i] ) {
                    result = false;
                    break;
                }
            return result;
        }


        public void Clear() {
            hitList.SetAll( false );
        }
        public void Fill() {
            hitList.SetAll( true );
        }


        public void Invert() {
            for( int i = 0; i < hitList.Length; i++ )
                hitList.Set( i, !hitList[i] );
        }


        public void Add( int recordNo ) {
            hitList.Set( recordNo - 1, true );
        }


        public void Remove( int recordNo ) {
            hitList.Set( recordNo - 1, false );
        }


        /// <summary>
        /// BitArray.And updates hitList in place and throws when the two lengths differ, so both
        /// sets must be created for the same record count.
        /// </summary>
        public void Intersect( RowSet rowSet ) {
            hitList = hitList.And( rowSet.hitList );
        }


        public bool Test( int recordNo ) {
            return hitList[recordNo - 1];
        }


        private BitArray hitList;
    }


    /// <summary>
    /// Leaf node that matches one word pattern. A wordId of 0 means the word has not been looked up
    /// yet. FindNext and TestRecord resolve it lazily through fullTextIndex, so FullTextIndex must
    /// be set before either is called; Evaluate takes its index as an argument instead.
    /// </summary>
    internal class FullTextAtom : IFulltextExpressionNode, ICloneable {

        internal FullTextAtom( string pattern ) {
            this.pattern = pattern;
        }


        public IFulltextExpressionNode Clone() {
            return new FullTextAtom( pattern );
        }


        internal FulltextIndex FullTextIndex {
            set { fullTextIndex = value; }
        }


        internal string Pattern {
            get { return pattern; }
        }


        internal int WordId {
            get { return wordId; }
        }


        public bool FindNext() {
            if( wordId == 0 )
                wordId = fullTextIndex.FindWord( pattern );
            // recordNo is passed by reference, so the index advances this atom's cursor and
            // CurrentRecordNo then holds the matched record. A wordId of zero or below after the
            // lookup gives false.
            return wordId > 0 && fullTextIndex.FindNext( wordId, ref recordNo );
        }


        public int CurrentRecordNo {
            get { return recordNo; }
        }


        /// <summary>
        /// Walks the word's record numbers from the beginning with the local cursor testRecordNo,
        /// so the FindNext position is not disturbed. The cost grows with the number of records
        /// found for the word.
        /// </summary>
        public bool TestRecord( int recNo ) {
            bool pass = false;
            if( wordId == 0 )
                wordId = fullTextIndex.FindWord( pattern );
            if( wordId > 0 ) {
                int testRecordNo = 0;
                while( fullTextIndex.FindNext( wordId, ref testRecordNo ) ) {
                    if( testRecordNo == recNo ) {
                        pass = true;
                        break;
                    }
                }
            }
            return pass;
        }


        public string Text {
            get { return pattern; }
        }


        public void Evaluate( FulltextIndex fulltextIndex, ref RowSet result ) {
            fulltextIndex.FindPattern( pattern, ref result );
        }


        object ICloneable.Clone() {
            return Clone();
        }


        private int wordId;
        private int recordNo;
        private FulltextIndex fullTextIndex;
        private string pattern = string.Empty;
    }


    /// <summary>
    /// Alternatives joined by '/', optionally negated with a leading '-'. Evaluate lets every atom
    /// write into the same RowSet. When the term is excluded, it inverts that RowSet after all
    /// atoms have written to it.
    /// </summary>
    internal class FulltextTerm : IFulltextExpressionNode, ICloneable {

        public FulltextTerm( bool isExcluded ) {
            this.isExcluded = isExcluded;
        }


        /// <summary>
        /// Copies the list but not the atoms, so the clone's list references the same atom objects
        /// as the original.
        /// </summary>
        public IFulltextExpressionNode Clone() {
            FulltextTerm result = new FulltextTerm( isExcluded );
            result.atoms = new List<IFulltextExpressionNode>( atoms );
            return result;
        }


        internal void AddAtom( IFulltextExpressionNode atom ) {
            atoms.Add( atom );
        }


        /// <summary>
        /// Requires at least one atom. Atoms data and base with isExcluded set give "-data/base";
        /// the minus goes only before the first atom.
        /// </summary>
        public string Text {
            get {
                string s = atoms[0].Text;
                if( isExcluded )
                    s = "-" + s;
                for( int i = 1; i < atoms.Count; i++ )
                    s += "/" + atoms[i].Text;
                return s;
            }
        }


        public bool FindNext() {
            throw new NotSupportedException();
        }


        public int CurrentRecordNo {
            get { return atoms[0].CurrentRecordNo; }
        }


        public bool TestRecord( int recNo ) {
            throw new NotSupportedException();
        }


        public void Evaluate( FulltextIndex fulltextIndex, ref RowSet result ) {
            foreach( IFulltextExpressionNode atom in atoms )
                atom.Evaluate( fulltextIndex, ref result );
            if( isExcluded )
                result.Invert();
        }


        object ICloneable.Clone() {
            return Clone();
        }


        bool isExcluded;
        List<IFulltextExpressionNode> atoms = new List<IFulltextExpressionNode>();
    }


    /// <summary>
    /// Conjunction of terms. Evaluate starts from a full set and intersects it with each term's
    /// result. FindNext drives the first term and accepts a record only when every other term's
    /// TestRecord passes for it.
    /// </summary>
    internal class FullTextSearchCondition : IFulltextExpressionNode, ICloneable {

        internal FullTextSearchCondition() {
        }


        public IFulltextExpressionNode Clone() {
            FullTextSearchCondition result = new FullTextSearchCondition();
            result.terms = new List<IFulltextExpressionNode>( terms );
            return result;
        }


        internal void AddTerm( IFulltextExpressionNode term ) {
            terms.Add( term );
        }


        /// <summary>
        /// Tests every term, including the first, against the first term's current record, without
        /// advancing any cursor.
        /// </summary>
        internal bool CheckFindNext() {
            bool pass = true;
            for( int i = 0; i < terms.Count; i++ ) {
                if( !terms[i].TestRecord( CurrentRecordNo ) ) {
                    pass = false;
                    break;
                }
            }
            return pass;
        }


        public string Text {
            get { throw new Exception( "The method or operation is not implemented." ); }
        }


        /// <summary>
        /// Loops until the first term yields a record that all other terms accept, or until the
        /// first term runs out; with no terms it returns false. Example with terms a and b: if a
        /// finds record 3 and then record 7, and b contains only 7, record 3 is rejected and the
        /// loop returns true at 7.
        /// </summary>
        public bool FindNext() {
            bool pass = false;
            if( terms.Count > 0 ) {
                bool done = true;
                while( done ) {
                    pass = terms[0].FindNext();
                    if( pass ) {
                        for( int i = 1; i < terms.Count; i++ ) {
                            if( !terms[i].TestRecord( terms[0].CurrentRecordNo ) ) {
                                pass = false;
                                break;
                            }
                        }
                        if( pass )
                            done = false;
                    }
                    else
                        done = false;
                }
            }
            return pass;
        }


        public int CurrentRecordNo {
            get { return terms.Count > 0 ? terms[0].CurrentRecordNo : 0; }
        }


        public bool TestRecord( int recNo ) {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Each term is evaluated into tmp, which is cleared first so earlier terms leave nothing
        /// behind, and then intersected into result. Once result is empty, no later term can add
        /// rows, so the loop stops.
        /// </summary>
        public void Evaluate( FulltextIndex fulltextIndex, ref RowSet result ) {
            result.Fill();
            RowSet tmp = new RowSet( result.Length );
            foreach( IFulltextExpressionNode term in terms ) {
                tmp.Clear();
                term.Evaluate( fulltextIndex, ref tmp );
                result.Intersect( tmp );
                if( result.IsEmpty() )
                    break;
            }
        }


        object ICloneable.Clone() {
            return Clone();
        }


        private List<IFulltextExpressionNode> terms = new List<IFulltextExpressionNode>();
    }


    /// <summary>
    /// Recursive-descent parser. A query such as "data base/bank -loan" yields a condition with
    /// three terms: the atom data, the term base/bank, and the excluded term loan. Only '-' and '/'
    /// are consumed as operators. A '+' or ',' token, or a '-' before the first term, reaches
    /// ParseAtom and raises "Word expected".
    /// </summary>
    internal class FullTextSearchConditionParser {

        internal FullTextSearchConditionParser() {
        }


        internal string Text {
            set { text = value; position = 0; }
        }


        internal string Token {
            get { return token.ToString(); }
        }


        internal bool IsWildCard( char c ) {
            return c == '*' || c == '?';
        }


        internal bool IsLetter( char c ) {
            return char.IsLetter( c );
        }


        internal bool IsOperator( char c ) {
            return c == '+' || c == '-' || c == ',' || c == '/';
        }


        /// <summary>
        /// Text with no letters, wildcards or operators produces an atom with an empty pattern, not
        /// null.
        /// </summary>
        internal IFulltextExpressionNode Parse( string text ) {
            Text = text;
            ReadNextToken();
            if( tokenType == TokenType.None )
                return new FullTextAtom( "" );
            else
                return ParseSearchCondition();
        }


        private IFulltextExpressionNode ParseSearchCondition() {
            IFulltextExpressionNode result = null;
            IFulltextExpressionNode term = ParseTerm( false );
            // One token of lookahead. A null second term means the input held a single term, which
            // is returned unwrapped instead of inside a FullTextSearchCondition.
            IFulltextExpressionNode nextTerm = ParseTerm( true );

            if( nextTerm == null )
                result = term;
            else {
                result = new FullTextSearchCondition();
                ((FullTextSearchCondition)result).AddTerm( term );
                while( nextTerm != null ) {
                    ((FullTextSearchCondition)result).AddTerm( nextTerm );
                    nextTerm = ParseTerm( true );
                }
            }

            return result;
        }


        private IFulltextExpressionNode ParseTerm( bool allowExclusion ) {
            IFulltextExpressionNode result = null;

            bool IsExcluded = false;
            if( allowExclusion && tokenType == TokenType.OperatorMinus ) {
                IsExcluded = true;
                ReadNextToken();
            }

            IFulltextExpressionNode atom = ParseAtom();

            if( IsExcluded || tokenType == TokenType.OperatorSlash ) {
                result = new FulltextTerm( IsExcluded );
                ((FulltextTerm)result).AddAtom( atom );
                while( tokenType == TokenType.OperatorSlash ) {
                    ReadNextToken();
                    ((FulltextTerm)result).AddAtom( ParseAtom() );
                }
            }
            else
                result = atom;

            return result;
        }


        private IFulltextExpressionNode ParseAtom() {
            IFulltextExpressionNode result;

            if( tokenType == TokenType.None )
                return null;

            else if( tokenType == TokenType.Pattern ) {
                result = new FullTextAtom( token.ToString() );
                ReadNextToken();
            } else {
                throw new TurboDBException( "Word expected but '{0}' found.", null, token.ToString() );
            }

            return result;
        }


        /// <summary>
        /// Skips each character that is not an operator, a wildcard or a letter, so spaces, digits
        /// and punctuation separate words: "abc123def" yields the patterns abc and def.
        /// </summary>
        private void ReadNextToken() {
            token.Length = 0;

            while( position < text.Length && !IsOperator( text[position] ) && !IsWildCard( text[position] ) && !IsLetter( text[position] ) )
                position++;

            if( position >= text.Length )
                tokenType = TokenType.None;

            else if( IsOperator( text[position] ) )
                ReadOperator();
            else
                ReadWord();
        }


        private void ReadOperator() {
            switch( text[position] ) {
                case '+':
                    tokenType = TokenType.OperatorPlus;
                    break;
                case '-':
                    tokenType = TokenType.OperatorMinus;
                    break;
                case ',':
                    tokenType = TokenType.OperatorComma;
                    break;
                case '/':
                    tokenType = TokenType.OperatorSlash;
                    break;
            }
            // The operator character is kept in token so that ParseAtom's error message can show
            // it.
            token.Append( text[position] );
            position++;
        }


        private void ReadWord() {
            // Letters and wildcards together form one pattern, so "bank*" and "b?nk" each stay a
            // single token.
            tokenType = TokenType.Pattern;
            while( position < text.Length && ( IsLetter( text[position] ) || IsWildCard( text[position] ) ) ) {
                token.Append( text[position] );
                position++;
            }
        }


        internal enum TokenType {
            None,
            Pattern,
            OperatorPlus,
            OperatorMinus,
            OperatorComma,
            OperatorSlash,
        }


        private string text;
        private int position;
        private StringBuilder token = new StringBuilder();
        private TokenType tokenType;
    }


    /// <summary>
    /// Splits text into maximal runs of letters. GetNextWord returns false for null text or when no
    /// letter remains, and Word is valid only after a true result. "ab1 cd" yields ab, then cd,
    /// then false.
    /// </summary>
    internal class TextParser {

        internal TextParser() {
        }


        internal string Text {
            set { text = value; position = 0; }
        }


        internal string Word {
            get { return word.ToString(); }
        }


        internal bool GetNextWord() {
            bool res = false;

            if( text != null ) {
                if( FindNextLetter() ) {
                    ParseWord();
                    res = true;
                }
                else
                    res = false;
            }

            return res;
        }


        private bool FindNextLetter() {
            while( position < text.Length ) {
                if( char.IsLetter( text[position] ) )
                    return true;
                position++;
            }
            return false;
        }


        private void ParseWord() {
            word.Length = 0;
            while( position < text.Length && char.IsLetter( text[position] ) )
                word.Append( text[position++] );
        }


        private string text;
        private int position;
        private StringBuilder word = new StringBuilder();
    }
}
