/*
 * Runs a routine call as a statement by wrapping the routine in a scalar function. Arguments are
 * added after construction, Setup prepares the function against the variable set, and DoExecute
 * evaluates it, discards the value and reports -1. For user SQL functions the result sets come
 * from the routine's block statement.
 */
using System;
using System.Collections.Generic;

namespace Fenviria.TurboDBManaged {
   internal class CallStatement : Statement {

      public CallStatement(LocalSession session, RoutineInfo routineInfo)
         : base(session) {
         this.routineInfo = routineInfo;
         this.function = new ScalarFunction(routineInfo);
      }

      public void AddArgument(Expression expression) {
         function.AddArgument(expression);
      }

      internal override string SqlText {
         get { return "CALL " + function.SqlText; }
      }

      internal override IEnumerable<ICursor> ResultSets {
         get {
            // Only user SQL functions have a body statement whose result sets can surface; other
            // routines yield none.
            if (routineInfo is UserSqlFunctionInfo) {
               var nestedResultSets = ((UserSqlFunctionInfo)routineInfo).BlockStatement.ResultSets;
               foreach (var nestedResultSet in nestedResultSets)
                  yield return nestedResultSet;
            }
         }
      }

      internal override void Setup(VariableSet variables) {
         base.Setup(variables);
         function.Prepare(null, variables, session);
      }

      internal override int DoExecute() {
         function.Calculate();
         return -1;
      }

      internal override void AddLockRequests(ILockClient lockClient) {
      }

      #region IDisposable Members

      public override void Dispose() {
         function.Unprepare();
         function = null;
         base.Dispose();
      }

      #endregion

      private RoutineInfo routineInfo;
      private ScalarFunction function;
   }
}
