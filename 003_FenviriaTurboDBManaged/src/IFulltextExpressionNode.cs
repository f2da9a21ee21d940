/*
 * Full-text query node that fills a row set from an index or steps through matching records.
 */
using System;

namespace Fenviria.TurboDBManaged {
  interface IFulltextExpressionNode : ICloneable {
    IFulltextExpressionNode Clone();
    String Text { get; }
    void Evaluate(FulltextIndex fulltextIndex, ref RowSet result);
    bool FindNext();
    Int32 CurrentRecordNo { get; }
    bool TestRecord(int recNo);
  }
}
