/*
 * Holds one RijndaelManaged object with a fixed key and IV, and encrypts or decrypts a whole byte
 * array in one TransformFinalBlock call. Each call creates and disposes its own transform, while
 * the algorithm object stays alive until Dispose. Errors and null or empty input are logged and
 * returned as null instead of being thrown.
 */
using System;
using System.Security.Cryptography;
using Logging;

namespace DataCollection.Utilities
{
    public class AESCrypto : IDisposable
    {
        /// <summary>
        /// By default this uses 128-bit blocks, CBC mode and PKCS7 padding. Ciphertext length is
        /// therefore the input length rounded up to the next multiple of 16, plus a full extra
        /// block when the input is already a multiple of 16: 5 bytes give 16 and 16 bytes give 32.
        /// </summary>
        private RijndaelManaged _rijndael;
        private string keystring = "o2x2AVScnUhj0tpqJFUXOlU6PJkZ6HhGQ4tsJSfDyWI=";
        private string ivstring = "3JD2UUBfK9CQcoOp6oCx4g==";

        public AESCrypto()
        {
            //Create Rijndael  
            _rijndael = new RijndaelManaged();
            // The key and IV are set once, so equal plaintexts always produce equal ciphertexts.
            // Data encrypted with a different key or IV fails the padding check or decrypts to the
            // wrong bytes.
            _rijndael.Key = Convert.FromBase64String(keystring);
            _rijndael.IV = Convert.FromBase64String(ivstring);
        }

        public byte[] Encrypt(byte[] plainBytes)
        {
            Logger.Log(Logger.LogSeverity.Info, "Encrypt begin");

            byte[] retBytes = null;
            
            try
            {
                if (plainBytes == null || plainBytes.Length == 0)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Encrypt, Invalid plain bytes, return");
                    return null;
                }

                using (var encryptor = _rijndael.CreateEncryptor())
                {
                    retBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Encrypt has exception: " + ex.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "Encrypt end");
            return retBytes;
        }

        public byte[] Decrypt(byte[] cipherBytes)
        {
            Logger.Log(Logger.LogSeverity.Info, "Decrypt begin");
            byte[] retBytes = null;

            try
            {
                if (cipherBytes == null || cipherBytes.Length == 0)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Decrypt, Invalid cipher bytes, return");
                    return null;
                }

                using (var decryptor = _rijndael.CreateDecryptor())
                {
                    // Input with the wrong length or wrong padding raises CryptographicException,
                    // which the catch turns into a null result.
                    retBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Decrypt has exception: " + ex.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "Decrypt end");
            return retBytes;
        }

        public void Dispose()
        {
            _rijndael?.Dispose();
        }
    }
}
