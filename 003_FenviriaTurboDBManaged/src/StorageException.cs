/*
 * Defines exception types derived from TurboDBException, one for each failure category: syntax,
 * calculation, validity, unsupported feature, security and storage. Their constructors are
 * internal, so outside code can catch these types but not normally create them.
 */
using System;

namespace Fenviria.TurboDBManaged {

   public class TurboDBSyntaxException : TurboDBException {

      /// <summary>
      /// The causing exception is handed unchanged to the base constructor.
      /// </summary>
      internal TurboDBSyntaxException(string message, Exception innerException) :
         base(message, innerException) { }
   }

   public class TurboDBCalculationException : TurboDBException {

      internal TurboDBCalculationException(string message, Exception innerException) :
         base(message, innerException) { }
   }

   public class TurboDBValidityException : TurboDBException {

      internal TurboDBValidityException(string message, Exception innerException) :
         base(message, innerException) { }
   }

   /// <summary>
   /// Unsupported feature exception.
   /// </summary>
   public class TurboDBUnsupportedFeatureException : TurboDBException {

      internal TurboDBUnsupportedFeatureException(string message, Exception innerException) :
         base(message, innerException) { }
   }

   public class TurboDBSecurityException : TurboDBException {

      internal TurboDBSecurityException(string message, Exception innerException) :
         base(message, innerException) { }
   }

   public class StorageException : TurboDBException {

      /// <summary>
      /// Takes no inner exception and passes null to the base instead.
      /// </summary>
      internal StorageException(string message) :
         base(message, null) { }
   }

}
