/*
 * Defines the provider's specific exception kinds, all deriving from TurboDBException and adding
 * no behaviour beyond forwarding a message, an inner exception and, for some kinds, extra
 * arguments to the base constructor. All constructors are internal, so only the provider assembly
 * can raise these exceptions while callers can still catch them by type.
 */
namespace Fenviria.TurboDBManaged {
  public class TurboDBConstraintException : TurboDBException {
    #region [Public] Constructors
    /// <summary>
    /// Extra args go unchanged to the base constructor together with the message; params lets
    /// callers pass none.
    /// </summary>
    internal TurboDBConstraintException(string message, System.Exception innerException, params object[] args)
      : base(message, innerException, args) {
    }
    #endregion
  }

  public class TurboDBCalculationException : TurboDBException {
    #region [Public] Constructors
    internal TurboDBCalculationException(string message, System.Exception innerException)
      : base(message, innerException) {
    }
    #endregion
  }

  public class TurboDBValidityException : TurboDBException {
    #region [Public] Constructors
    internal TurboDBValidityException(string message, System.Exception innerException)
      : base(message, innerException) {
    }
    #endregion
  }

  public class TurboDBBoundaryException : TurboDBException {
    #region [Public] Constructors
    /// <summary>
    /// Same argument forwarding as the constraint exception.
    /// </summary>
    internal TurboDBBoundaryException(string message, System.Exception innerException, params object[] args)
      : base(message, innerException, args) {
    }
    #endregion
  }

  public class TurboDBUnsupportedFeatureException : TurboDBException {
    #region [Public] Constructors
    internal TurboDBUnsupportedFeatureException(string message, System.Exception innerException)
      : base(message, innerException) {
    }
    #endregion
  }

  public class TurboDBSecurityException : TurboDBException {
    #region [Public] Constructors
    internal TurboDBSecurityException(string message, System.Exception innerException)
      : base(message, innerException) {
    }
    #endregion
  }

  public class TurboDBEncryptionException : TurboDBException {
    #region [Public] Constructors
    /// <summary>
    /// Builds its own message from the object name and has no inner exception; a null name leaves
    /// an empty gap in the message.
    /// </summary>
    internal TurboDBEncryptionException(string objectName)
      : base(string.Format(
      "The database object '{0}' cannot be accessed because it is protected and the given password is not correct.", objectName)) {
      this.objectName = objectName;
    }
    #endregion

    #region Properties
    /// <summary>
    /// Read-only inside the assembly, exposing the name given at construction.
    /// </summary>
    internal string ObjectName { get { return this.objectName; } }
    #endregion

    #region Fields
    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    private string objectName;
    #endregion
  }
}
