/*
 * Designer that makes a command's design-time visibility follow the command's own
 * DesignTimeVisible property rather than a fixed attribute.
 */
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Fenviria.TurboDBManaged.Design {
  public class TurboDBCommandDesigner : ComponentDesigner {
    public TurboDBCommandDesigner() { }

    protected override void PreFilterAttributes(System.Collections.IDictionary attributes) {
      base.PreFilterAttributes(attributes);

      DesignTimeVisibleAttribute dtVisibleAttribute =
      new DesignTimeVisibleAttribute(((TurboDBCommand)Component).DesignTimeVisible);
      // Storing under TypeId replaces any DesignTimeVisible entry the base call left.
      attributes[dtVisibleAttribute.TypeId] = dtVisibleAttribute;
    }

  } // class TurboDBCommandDesigner
} // namespace Fenviria.TurboDBManaged.Design
