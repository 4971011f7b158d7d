/*
 * Checks CrytoHelper: encrypting and then decrypting gives the text back, empty input throws
 * ArgumentException for both calls, and a cipher that the helper's key did not make decrypts to an
 * empty string rather than throwing.
 */
using System;
using DataCollection.Helper;
using Xunit;

namespace DataCollection.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            var cipher = CrytoHelper.Encrypt("secret text");
            Assert.NotEqual("secret text", cipher);
            // The 11-character text comes back as 16 bytes once the Base64 is undone.
            Assert.Equal(16, Convert.FromBase64String(cipher).Length);
            Assert.Equal("secret text", CrytoHelper.Decrypt(cipher));
        }

        [Fact]
        public void EmptyTextIsRejected()
        {
            Assert.Throws<ArgumentException>(() => CrytoHelper.Encrypt(""));
            Assert.Throws<ArgumentException>(() => CrytoHelper.Decrypt(""));
        }

        [Fact]
        public void CipherOfAnotherKeyGivesNoText()
        {
            Assert.Equal(string.Empty, CrytoHelper.Decrypt(Convert.ToBase64String(new byte[16])));
        }
    }
}
