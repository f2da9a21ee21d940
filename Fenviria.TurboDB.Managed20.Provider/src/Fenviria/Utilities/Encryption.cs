using System;
using System.Globalization;
using System.Security.Cryptography;
using Fenviria.Utilities;

namespace Fenviria.Utilities
{
    /// <summary>
    /// Base for page encryptions; CreateEncryption assigns Password after construction.
    /// </summary>
    abstract class Encryption
    {
        // returns this encryption's type
        public abstract EncryptionAlgorithm Algorithm { get; }

        // creates an exact copy of this instance. It is used for creation of the copies of FileManager for each thread.
        public abstract Encryption Clone();

        // encrypts the given data using the key derived from the current password
        public abstract void Encrypt(byte[] data, int index, int size);


        // decrypts the given data using the key derived from the current password
        public abstract void Decrypt(byte[] data, int index, int size);

        // Parses the name of an encryption algorithm and returns the correlated encryption algorithm
        public static EncryptionAlgorithm ParseEncryptionAlgorithm(string algorithmName)
        {
            // Matching is case-insensitive; the empty string means None, and "aes" and "rijndael"
            // are the same algorithm. A null name throws NullReferenceException.
            switch (algorithmName.ToLower(CultureInfo.InvariantCulture))
            {
                case "default": return EncryptionAlgorithm.Default;
                case "": case "none": return EncryptionAlgorithm.None;
                case "protection": return EncryptionAlgorithm.Protection;
                case "classic": return EncryptionAlgorithm.Classic;
                case "fast": return EncryptionAlgorithm.Fast;
                case "blowfish": return EncryptionAlgorithm.Blowfish;
                case "aes": case "rijndael": return EncryptionAlgorithm.Rijndael;
                default: throw new Exception(string.Format("'{0}' is not the name of an encryption algorithm " +
                    "supported by TurboDB Managed.", algorithmName));
            }
        }

        // Returns the name of the given encryption algorithm
        public static string GetAlgorithmName(EncryptionAlgorithm encryptionAlgorithm)
        {
            // Every name returned here parses back to the same value through
            // ParseEncryptionAlgorithm.
            switch (encryptionAlgorithm)
            {
                case EncryptionAlgorithm.Blowfish: return "Blowfish";
                case EncryptionAlgorithm.Classic: return "Classic";
                case EncryptionAlgorithm.Default: return "Default";
                case EncryptionAlgorithm.Fast: return "Fast";
                case EncryptionAlgorithm.None: return "None";
                case EncryptionAlgorithm.Protection: return "Protection";
                case EncryptionAlgorithm.Rijndael: return "Rijndael";
                default: throw new Exception("Unknown encryption algorithm.");
            }
        }

        #region Static Methods

        // Creates an encryption instance and initializes it using the given password
        public static Encryption CreateEncryption(EncryptionAlgorithm encryptionType, string password)
        {
            // None and Protection yield null, so callers must accept a null encryption. Default,
            // Blowfish and Classic parse but throw here.
            Encryption encryption;

            if (password == null) password = string.Empty;  // Blowfish, AES and Classic do not accept a null password as input
            switch (encryptionType)
            {
                case EncryptionAlgorithm.None:
                case EncryptionAlgorithm.Protection:
                    encryption = null;
                    break;

                case EncryptionAlgorithm.Fast:
                    encryption = new FastEncryption(Encryption.CodeFromPassword(password));
                    break;

                case EncryptionAlgorithm.Rijndael:
                    encryption = new RijndaelEncryption(Encryption.MD5Hash(password));
                    break;

                default: // Default, Blowfish, Classic
                    throw new Exception(string.Format("The encryption algorithm '{0}' is not supported.", encryptionType.ToString()));
            }

            // Password is set only after construction and only on a non-null instance.
            if (encryption != null)	encryption.Password = password;
            return encryption;
        }


        // Gets the password as integer for the Fast encryption. 
        // Multiplication is done on unsigned integers - overflows do not matter
        public static uint CodeFromPassword(string passPhrase)
        {
            // An empty pass phrase returns this starting value unchanged.
            uint code = 1006989546;
            for (int index = 0; index < passPhrase.Length; index++)
            {
                // Even-index characters are added into the upper 16 bits and odd-index ones into
                // the lower 16 bits; uint addition wraps.
                if (index % 2 == 0)
                    code = code + (uint)((uint)(passPhrase[index])<< 16);
                else
                    code = code + passPhrase[index];

                // These three steps rotate code right by 8 bits, e.g. 0x12345678 becomes
                // 0x78123456.
                byte shift = (byte)(code & 0xFF);
                code >>= 8;
                code |= (uint)(shift << 24);
            }
            return code;
        }


        // Gets the password as a 16-byte array for the MD5-dependent encryptions
        public static byte[] MD5Hash(string passPhrase)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            // The buffer holds two bytes more than the UTF-16 text; the hash starts at offset 2
            // and covers Length * 2 bytes, so those first two bytes are excluded.
            byte[] passPhraseBytes = new byte[passPhrase.Length * 2 + 2];
            Buffers.SetWPUTF16String(passPhraseBytes, 0, passPhrase, passPhrase.Length);
            // The result is always 16 bytes, the MD5 digest size.
            byte[] hash = md5.ComputeHash(passPhraseBytes, 2, passPhrase.Length * 2);
            return hash;
        }
        #endregion

        #region Properties and Methods
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        #endregion

        #region Fields

        private string password;

        #endregion
    }
}
