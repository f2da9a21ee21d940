/*
 * Implements the Fast algorithm by passing each buffer range, together with the 32-bit code that
 * CreateEncryption derives with CodeFromPassword, to a TurboDBCrypt object.
 */
using Fenviria.Utilities;

namespace Fenviria.Utilities
{
    class FastEncryption: Encryption
    {
        uint code;
        TurboDBCrypt crypt = new TurboDBCrypt();

        public FastEncryption(uint code)
        {
            this.code = code;
        }

        public override Encryption Clone()
        {
            // The clone builds its own TurboDBCrypt and reuses the same code.
            return new FastEncryption(code);
        }

        public override EncryptionAlgorithm Algorithm
        {
            get { return EncryptionAlgorithm.Fast; }
        }

        public override void Encrypt(byte[] data, int index, int size)
        {
            crypt.Encrypt(data, index, size, code); 
        }

        public override void Decrypt(byte[] data, int index, int size)
        {
            crypt.Decrypt(data, index, size, code); 
        }
    }
}
