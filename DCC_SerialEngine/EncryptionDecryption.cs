using System;
using System.Text;
using System.Security.Cryptography;

namespace DCC_SerialEngine
{
    /// <summary>
    /// Encrypts the handheld's activation lines (Valid.dll, .dca files); DCC_Validation's
    /// DecryptActivationKey reads them back.
    /// </summary>
    public sealed class EncryptionDecryption
    {
        private static TripleDESCryptoServiceProvider _des = new TripleDESCryptoServiceProvider();
        // Placeholder key material
        private static byte[] key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };
        private static byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

        public static string Encrypt(string plainText)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            // Create The Encryptor From Key And IV
            using (ICryptoTransform cryptoTransform = _des.CreateEncryptor(key, iv))
            {
                return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
            }
        }
    }
}
