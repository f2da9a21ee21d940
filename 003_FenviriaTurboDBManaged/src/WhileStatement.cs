/*
 * Repeats an inner statement while a search condition is True, evaluating the condition again
 * before each pass and summing the row counts that the passes report.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   internal class WhileStatement : Statement {

      public WhileStatement(LocalSession session, SearchCondition condition, Statement innerStatement)
         : base(session) {
         this.condition = condition;
         this.innerStatement = innerStatement;
      }

      internal override string SqlText {
         get { return "WHILE " + condition.SqlText + "\r\n" + innerStatement.SqlText; }
      }

      internal override void Setup(VariableSet variables) {
         base.Setup(variables);
         condition.Prepare(null, variables, session);
         innerStatement.Setup(variables);
      }

      internal override int DoExecute() {
         int result = -1;
         while (condition.Evaluate() == LogicalValue.True) {
            int rows = innerStatement.DoExecute();
            // -1 means no count and stays until a pass reports rows, e.g. passes returning -1, 3
            // and 2 give -1, then 3, then 5.
            if (rows >= 0) result = (result < 0 ? 0 : result) + rows;
         }
         return result;
      }

      internal override void AddLockRequests(ILockClient lockClient) {
         innerStatement.AddLockRequests(lockClient);
      }

      private SearchCondition condition;
      private Statement innerStatement;
   }
}
