namespace Fenviria.Utilities {
  /// <summary>
  /// Summary description for EncryptionAlgorithm
  /// </summary>
  enum EncryptionAlgorithm {
    /// <summary>
    /// Default is zero and differs from None, which is 1.
    /// </summary>
    Default = 0,
    None = 1,
    Protection = 2,
    Classic = 3,
    Fast = 4,
    Blowfish = 5,
    Rijndael = 6
  }
}
