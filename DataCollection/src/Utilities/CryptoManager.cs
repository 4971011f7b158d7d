/*
 * Provides one AESCrypto for the whole process through a singleton with a private constructor.
 * Null or empty input is rejected with ArgumentException before the call is passed on, so a null
 * result from AESCrypto can only mean a failed transform.
 */
using System;

namespace DataCollection.Utilities
{
    public class CryptoManager : IDisposable
    {
        public static CryptoManager Instance { get; } = new CryptoManager();

        private AESCrypto aesCrypto;
        
        CryptoManager()
        {
            aesCrypto = new AESCrypto();
        }

        public byte[] AESEncrypt(byte[] plainBytes)
        {
            if (plainBytes == null || plainBytes.Length == 0)
            {
                throw new ArgumentException("Invalid plain bytes");
            }

            return aesCrypto.Encrypt(plainBytes);
        }

        public byte[] AESDecrypt(byte[] cipherBytes)
        {
            if (cipherBytes == null || cipherBytes.Length == 0)
            {
                throw new ArgumentException("Invalid cipher bytes");
            }

            return aesCrypto.Decrypt(cipherBytes);
        }

        /// <summary>
        /// Disposes the AESCrypto that Instance shares with every caller.
        /// </summary>
        public void Dispose()
        {
            aesCrypto?.Dispose();
        }
    }
}
