/*
 * Assigns an expression's value to a named variable or parameter. The target is resolved and type
 * compatibility is checked in Setup, so missing variables and mismatches fail before execution.
 */
namespace Fenviria.TurboDBManaged {
   internal class SetStatement : Statement {

      public SetStatement(LocalSession session, string variableName, Expression expression)
         : base(session) {
         this.variableName = variableName;
         this.expression = expression;
      }

      internal override string SqlText {
         // The variable name is shown with a colon prefix and the text ends with a semicolon, e.g.
         // SET :x = 1;.
         get { return "SET :" + variableName + " = " + expression.SqlText + ";"; }
      }

      internal override void Setup(VariableSet variables) {
         base.Setup(variables);
         variable = variables.Find("_Param", variableName);
         if (variable == null) throw new TurboDBException("Variable or parameter '{0}' not found.", null, variableName);
         expression.Prepare(null, variables, session);
         // Compares the prepared expression's domain with the variable's domain; if the value
         // cannot convert, the type mismatch exception reports both domains.
         if (!expression.Value.Domain.CanConvertTo(variable.Domain))
            throw new TurboDBTypeMismatchException(variable.Domain, expression.Value.Domain);
      }

      internal override int DoExecute() {
         expression.Calculate();
         variable.Assign(expression.Value, false);
         return -1;
      }

      internal override void AddLockRequests(ILockClient lockClient) {
      }

      private string variableName;
      private Expression expression;
      private Field variable;
   }
}
