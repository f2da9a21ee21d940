/*
 * Implements an IF/THEN/ELSE statement. Setup prepares the condition and both branches against the
 * same variable set, and DoExecute evaluates the condition and runs one branch or none. The branch
 * that ran is remembered so that its result sets can be reported afterwards. Lock requests come
 * from both branches, and Dispose releases both branches and the condition.
 */
using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   internal class ConditionalStatement : Statement {

      public ConditionalStatement(LocalSession session, SearchCondition condition, Statement ifStatement, Statement elseStatement)
         : base(session) {
         // The condition and the THEN branch are required; the ELSE branch may be null, and then a
         // condition that is not True runs nothing.
         if (condition == null) throw new ArgumentNullException("condition");
         if (ifStatement == null) throw new ArgumentNullException("ifStatement");
         this.condition = condition;
         this.ifStatement = ifStatement;
         this.elseStatement = elseStatement;
      }

      internal override System.Collections.Generic.IEnumerable<ICursor> ResultSets {
         get {
            if (executedStatement != null)
               foreach (ICursor resultSet in executedStatement.ResultSets)
                  yield return resultSet;
         }
      }

      internal override string SqlText {
         get {
            string result = "IF " + condition.SqlText + " THEN " + ifStatement.SqlText;
            if (elseStatement != null) result += " ELSE " + elseStatement.SqlText;
            return result;
         }
      }

      internal override void Setup(VariableSet variables) {
         base.Setup(variables);
         condition.Prepare(null, variables, session);
         ifStatement.Setup(variables);
         if (elseStatement != null) elseStatement.Setup(variables);
      }

      internal override int DoExecute() {
         // Any result other than True takes the ELSE path.
         if (condition.Evaluate() == LogicalValue.True) {
            ifStatement.DoExecute();
            executedStatement = ifStatement;
         } else if (elseStatement != null) {
            elseStatement.DoExecute();
            executedStatement = elseStatement;
         } else executedStatement = null;
         return -1;
      }

      internal override void AddLockRequests(ILockClient lockClient) {
         // Both branches are asked for locks because which one runs is known only after the
         // condition is evaluated.
         ifStatement.AddLockRequests(lockClient);
         if (elseStatement != null) elseStatement.AddLockRequests(lockClient);
      }

      #region IDisposable Members

      public override void Dispose() {
         ifStatement.Dispose();
         ifStatement = null;
         if (elseStatement != null) {
            elseStatement.Dispose();
            elseStatement = null;
         }
         condition.Unprepare();
         condition = null;
         base.Dispose();
      }

      #endregion

      private SearchCondition condition;
      private Statement ifStatement;
      private Statement elseStatement;
      private Statement executedStatement;
   }
}
