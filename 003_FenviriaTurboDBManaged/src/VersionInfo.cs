/*
 * Holds major, minor and build version numbers as compile-time integer constants.
 */
namespace Fenviria.TurboDBManaged {
   internal class VersionInfo {
      public const int MajorVersion = 3;
      public const int MinorVersion = 4;
      public const int BuildVersion = 0;
   }
}
