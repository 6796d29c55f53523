/*
 * Encrypts text with a local AES helper and checks that it comes back through
 * PublicFuction.Decrypt with the configured DecryptKey, and through
 * DBAccessPageUrl.Decrypt_NwServer with an explicit key. An empty input decrypts to an empty
 * string.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// AES-ECB, PKCS7, UTF-8 key, base64: the scheme the stored connection strings use.
        /// </summary>
        private static string Encrypt(string plain, string key)
        {
            // The default 128-bit block makes this AES. A 32-character ASCII key gives 32 bytes,
            // so AES-256. ECB takes no IV.
            using (RijndaelManaged aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        [Fact]
        public void DecryptGivesBackWhatWasEncrypted()
        {
            string plain = "Data Source=127.0.0.1;Initial Catalog=分库;User ID=sa";
            Assert.Equal(plain, PublicFuction.Decrypt(Encrypt(plain, ConfigurationManager.AppSettings["DecryptKey"])));
            Assert.Equal(plain, DBAccessPageUrl.Decrypt_NwServer(Encrypt(plain, "01234567890123456789012345678901"), "01234567890123456789012345678901"));
            Assert.Equal("", PublicFuction.Decrypt(""));
        }
    }
}
