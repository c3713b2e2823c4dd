/*
 * Reverses the base64 Triple DES encryption used for the activation files, with a key and IV held
 * in static fields.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace DCC_Validation
{
    internal class DecryptActivationKey
    {
        /// <summary>
        /// One provider is shared by every call, and each call creates its own decryptor from it.
        /// </summary>
        private static TripleDESCryptoServiceProvider _des = new TripleDESCryptoServiceProvider();
        // Placeholder key material
        private static byte[] key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };
        private static byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

        internal static string Decrypt(string encryptedCode)
        {
            // The input must be valid base64; malformed text makes FromBase64String throw.
            var encryptedBytes = Convert.FromBase64String(encryptedCode);

            // Create The Decryptor From Key And IV
            ICryptoTransform cryptptoTransform = _des.CreateDecryptor(key, iv);

            // Make Streaming For Decryption Using Key & IV
            MemoryStream memoryStream = new MemoryStream(encryptedBytes);            
            // The buffer is as long as the ciphertext, and len, the count Read reports, limits the
            // UTF-8 decoding so that unused trailing buffer bytes do not become characters.
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptptoTransform, CryptoStreamMode.Read);

            // Buffer For The Decrypted Bytes
            byte[] bytes = new byte[encryptedBytes.Length];

            // Read The Bytes
            int len = cryptoStream.Read(bytes, 0, bytes.Length);

            // Close The Memory Stream
            memoryStream.Close();

            // Close The Crypto Stream
            cryptoStream.Close();

            // Get The String Value For Decrypted String
            string returnValue = Encoding.UTF8.GetString(bytes, 0, len);

            // Return The Original Value
            return returnValue;
        }
    }
}
