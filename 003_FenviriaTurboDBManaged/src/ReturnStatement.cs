/*
 * Evaluates an expression and stores its value in the enclosing function's result variable. Setup
 * must run first, to prepare the expression and locate that variable.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
   internal class ReturnStatement : Statement {

      public ReturnStatement(LocalSession session, Expression expression)
         : base(session) {
         this.expression = expression;
      }

      internal override string SqlText {
         get { return "RETURN " + expression.SqlText; }
      }

      internal override void Setup(VariableSet variables) {
         base.Setup(variables);
         expression.Prepare(null, variables, session);
         // The result slot is the _Result entry in the _Param scope; a variable set without it
         // means the statement is outside a function, so setup fails.
         resultVariable = variables.Find("_Param", "_Result");
         if (resultVariable == null) throw new TurboDBException("RETURN can only be called within functions.");
      }

      internal override int DoExecute() {
         expression.Calculate();
         resultVariable.Assign(expression.Value, false);
         return -1;
      }

      internal override void AddLockRequests(ILockClient lockClient) { /* do nothing */ }

      private Expression expression;
      private Field resultVariable;

   }
}
