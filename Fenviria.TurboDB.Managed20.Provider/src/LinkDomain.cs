/*
 * Describes Link and Relation columns that refer to records of the table named in linkedTableName,
 * with record ids from 1 to Int32.MaxValue. Text that identifies a record is resolved in
 * CastToInteger by a caller-supplied FindRecordIdDelegate, which also receives the linked table's
 * Encryption. FindRecordIdHandler and LinkedTableCrypter must therefore be assigned before a Link
 * value is cast from a string. Clone copies only the table name, so the crypter and handler are
 * unset on the copy.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Represents a key for an individual record of a table (upon creation an assignment of the target table is required).
    /// </summary>
    internal class LinkDomain : Domain
    {
        #region Construction

        internal LinkDomain(TurboDBType dataType, string linkedTableName, bool nullable)
            : base(dataType, nullable)
        {
            this.linkedTableName = linkedTableName;
        }


        internal LinkDomain(LinkDomain source)
            : base(source)
        {
            this.linkedTableName = source.linkedTableName;
        }


        internal override Domain Clone()
        {
            return new LinkDomain(this);
        }

        #endregion


        #region Properties and Methods

        internal override string SqlText
        {
            // A link to a table Orders gives the type name followed by "(Orders)".
            get { return Domain.GetDataTypeName(baseType) + "(" + linkedTableName + ")"; }
        }

        internal string LinkedTableName
        {
            get { return linkedTableName; }
        }

        internal Encryption LinkedTableCrypter
        {
            get { return linkedTableCrypter; }
            set { linkedTableCrypter = value; }
        }

        internal FindRecordIdDelegate FindRecordIdHandler
        {
            // Write-only: the handler has no getter and is called only from CastToInteger.
            set { findRecordIdDelegate = value; }
        }


        internal override Domain GetSuperDomain(Domain otherDomain)
        {
            // Compatible only when the other base type is Link and both name the same table,
            // ignoring case. The result keeps this domain's base type and ORs the nullability.
            if (otherDomain.BaseType == TurboDBType.Link && ((LinkDomain)otherDomain).LinkedTableName.Equals(this.LinkedTableName, StringComparison.InvariantCultureIgnoreCase))
                return GetNullableDomain(this.Nullable || otherDomain.Nullable);
            else
                return null;
        }


        internal override object MinimumValue
        {
            get { return this.MinimumLinkValue; }
        }


        internal long MinimumLinkValue
        {
            get { return 1; }   // 0 is reserved for reference to RecPtr.New
        }


        internal override void SetMinimumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MinimumLinkValue, false);
        }


        internal override object MaximumValue
        {
            get { return this.MaximumLinkValue; }
        }


        internal long MaximumLinkValue
        {
            get { return Int32.MaxValue; }
        }


        internal override void SetMaximumValue(FieldBase targetValue)
        {
            targetValue.SetLong(this.MaximumLinkValue, false);
        }


        internal override bool CanConvertTo(Domain targetDomain)
        {
            // Same base type, Link to Relation, string targets and numeric targets pass; a Link
            // cannot become a Date, for example.
            if (targetDomain.BaseType == this.baseType ||

                // Used for projections based on the join of source and target type
                (this.baseType == TurboDBType.Link && targetDomain.BaseType == TurboDBType.Relation) ||

                // Not found/Mapped: Targets are input fields for new Record buffer or parameters for subquery elements
                targetDomain.BaseType == TurboDBType.String ||
                targetDomain.BaseType == TurboDBType.WideString ||
                targetDomain.IsNumericType)
                return true;
            return false;
        }


        internal override void CastFromString(string value, FieldBase targetValue)
        {
            // A Relation field takes nothing from the string, so the target is left unchanged.
            switch (this.baseType)
            {
                case TurboDBType.Link: targetValue.SetLong(this.CastToInteger(value), false); break;
                case TurboDBType.Relation: break;
            }
        }


        /// <summary>
        /// The item that SplitSeparatedList extracts from position 0 of the ';'-separated text goes
        /// to the delegate along with the crypter. If SplitSeparatedList returns false, the result
        /// is 0, the reserved value below MinimumLinkValue. If no handler was assigned, the call
        /// throws NullReferenceException.
        /// </summary>
        internal override long CastToInteger(string value)
        {
            int index = 0;
            string strRecIndication;
            long result;
            if (StringExtensions.SplitSeparatedList(value, ';', ref index, out strRecIndication))
                result = findRecordIdDelegate(strRecIndication, linkedTableCrypter);
            else
                result = 0;
            return result;
        }

        #endregion


        #region Fields

        private string linkedTableName;
        private Encryption linkedTableCrypter;
        private FindRecordIdDelegate findRecordIdDelegate;

        #endregion


        #region Types

        /// <summary>
        /// Returns the record id as an int; CastToInteger widens it to long.
        /// </summary>
        internal delegate int FindRecordIdDelegate(string indication, Encryption crypter);

        #endregion

    }
}
