/*
 * Holds the provider's major, minor and build version numbers as compile-time constants.
 */
namespace Fenviria.TurboDBManaged {
    class VersionInfo {
        public const int MajorVersion = 3;
        public const int MinorVersion = 4;
        public const int BuildVersion = 0;
    }
}
