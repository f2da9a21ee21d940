using System;
using System.Security.Cryptography;

namespace Fenviria.Utilities
{
    /// <summary>
    /// AES encryption of pages and records in place. Data of any size keeps its size: each block
    /// is combined with the AES encryption of its block number (counter mode), so encrypting and
    /// decrypting are the same operation.
    /// </summary>
    class RijndaelEncryption: Encryption
    {
        byte[] key;
        ICryptoTransform cipher;

        public RijndaelEncryption(byte[] key)
        {
            this.key = key;
            Rijndael rijndael = Rijndael.Create();
            rijndael.Mode = CipherMode.ECB;
            rijndael.Padding = PaddingMode.None;
            cipher = rijndael.CreateEncryptor(key, null);
        }

        public override Encryption Clone()
        {
            return new RijndaelEncryption(key);
        }

        public override EncryptionAlgorithm Algorithm
        {
            get { return EncryptionAlgorithm.Rijndael; }
        }

        public override void Encrypt(byte[] data, int index, int size)
        {
            Apply(data, index, size);
        }

        public override void Decrypt(byte[] data, int index, int size)
        {
            Apply(data, index, size);
        }

        private void Apply(byte[] data, int index, int size)
        {
            byte[] counter = new byte[16];
            byte[] stream = new byte[16];
            for (int block = 0; block * 16 < size; block++)
            {
                BitConverter.GetBytes(block).CopyTo(counter, 0);
                cipher.TransformBlock(counter, 0, 16, stream, 0);
                for (int i = 0; i < 16 && block * 16 + i < size; i++)
                    data[index + block * 16 + i] ^= stream[i];
            }
        }
    }
}
