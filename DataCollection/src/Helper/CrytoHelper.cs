/*
 * Converts strings to and from encrypted Base64 text through the shared CryptoManager. Encrypt
 * turns text into UTF-8 bytes, encrypts them with AES and Base64-encodes the result, and Decrypt
 * reverses those steps.
 */
using System;
using System.Text;
using DataCollection.Utilities;

namespace DataCollection.Helper
{
    public class CrytoHelper
    {
        public static string Encrypt(string plainText)
        {
            var encryStr = string.Empty;
            var cipherBytes = CryptoManager.Instance.AESEncrypt(Encoding.UTF8.GetBytes(plainText));
            // If encryption fails, the null result becomes an empty string instead of an
            // exception.
            if (cipherBytes != null)
            {
                encryStr = System.Convert.ToBase64String(cipherBytes);
            }

            return encryStr;
        }

        public static string Decrypt(string encrytText)
        {
            var str = string.Empty;
            // Text that is not valid Base64 throws FormatException. An empty string decodes to no
            // bytes, which CryptoManager rejects.
            var bytes = CryptoManager.Instance.AESDecrypt(Convert.FromBase64String(encrytText));
            if (bytes != null)
            {
                str = Encoding.UTF8.GetString(bytes);
            }

            return str;
        }
    }
}
