/*
 * Turns text into Base64 ciphertext and back using Rijndael in CBC mode with a 256-bit key. Each
 * call derives the key from a passphrase and salt through PasswordDeriveBytes with SHA1 and two
 * iterations, and uses a fixed initialization vector, so the same input always yields the same
 * ciphertext. EncryptDecrypt serves the client serial-number file and PluginEncryptDecrypt serves
 * the plugin lines. The two classes share the algorithm but not the constants, so text encrypted
 * by one cannot be decrypted by the other.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Galsavio.Communication.Center.License
{
    /// <summary>
    /// Handles Encryption and Decryption
    /// </summary>
    static class EncryptDecrypt
    {
        #region Fields
        /// <summary>
        /// Secret Value
        /// </summary>
        static string _passPhrase = "PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// Salt Value - Something to confuse
        /// </summary>
        static string _saltValue = "SALT_PLACEHOLDER";
        /// <summary>
        /// Hash for Encrypt Decrypt
        /// </summary>
        static string _hashAlgorithm = "SHA1";
        /// <summary>
        /// Number of Iterations to perform
        /// </summary>
        static int _passwordIterations = 2;
        /// <summary>
        /// Initialization vector
        /// </summary>
        static string _initVector = "IV_PLACEHOLDER16"; //initialization vector 
        /// <summary>
        /// Key size in bits
        /// </summary>
        static int _keySize = 256;
        #endregion
        #region Methods
        /// <summary>
        /// Encrypts the UTF-8 bytes of serial and returns them as Base64. Padding rounds the length
        /// up to the next whole 16-byte block: 21 bytes become 32 bytes (44 Base64 characters), and
        /// an exact 16 bytes also becomes 32.
        /// </summary>
        internal static string Encrypt(string serial)
        {
            // The initialization vector must encode to exactly 16 ASCII bytes, the Rijndael
            // default block size, or CreateEncryptor throws.
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);
            byte[] encryptesText = Encoding.UTF8.GetBytes(serial);

            PasswordDeriveBytes userPassword = new PasswordDeriveBytes(_passPhrase, saltValueBytes, _hashAlgorithm, _passwordIterations);
            // 256 / 8 = 32 bytes from the derivation gives a 256-bit key. Decrypt derives the same
            // bytes from the same inputs, which is what lets it reverse this method.
            byte[] user_key = userPassword.GetBytes(_keySize / 8);

            RijndaelManaged cryptoProvider = new RijndaelManaged();
            // Only the mode is set explicitly; padding stays at the provider default, which
            // Decrypt relies on as well.
            cryptoProvider.Mode = CipherMode.CBC;

            ICryptoTransform cryptoTransform = cryptoProvider.CreateEncryptor(user_key, initVectorBytes);

            MemoryStream memoryStream = new MemoryStream();

            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);

            cryptoStream.Write(encryptesText, 0, encryptesText.Length);
            // FlushFinalBlock pads and writes the last block; without it the final partial block
            // would be missing from the memory stream.
            cryptoStream.FlushFinalBlock();

            // The buffer is taken before the streams are closed, so the complete ciphertext is
            // captured.
            byte[] user_keyBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();

            string returningValue = Convert.ToBase64String(user_keyBytes);
            return returningValue;
        }
        /// <summary>
        /// Declared as an extension on string, so it can also be called as text.Decrypt(). A null
        /// or non-Base64 argument throws before any decryption happens.
        /// </summary>
        internal static string Decrypt(this string encryptedSerial)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);
            byte[] encryptesText = Convert.FromBase64String(encryptedSerial);
            PasswordDeriveBytes userPassword = new PasswordDeriveBytes(_passPhrase, saltValueBytes, _hashAlgorithm, _passwordIterations);
            // Must derive exactly the key that Encrypt derived, so any change to the passphrase,
            // salt, hash name, iterations or size must be made in both methods.
            byte[] user_key = userPassword.GetBytes(_keySize / 8);
            RijndaelManaged cryptoProvider = new RijndaelManaged();
            cryptoProvider.Mode = CipherMode.CBC; //CBC not ECB
            ICryptoTransform cryptoTransform = cryptoProvider.CreateDecryptor(user_key, initVectorBytes);
            MemoryStream memStream = new MemoryStream(encryptesText);
            CryptoStream cryptoStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Read);
            // Padding only ever adds bytes, so the ciphertext length bounds the plaintext and this
            // buffer is always large enough.
            byte[] userBytes = new byte[encryptesText.Length];

            int noOfDecryptedBytes = cryptoStream.Read(userBytes, 0, userBytes.Length);
            memStream.Close();
            cryptoStream.Close();
            // Only the decrypted byte count is converted, which drops the unused tail of the
            // buffer left after padding is removed.
            string returningValue = Encoding.UTF8.GetString(userBytes, 0, noOfDecryptedBytes);
            return returningValue;
        }


        #endregion
    }


    /// <summary>
    /// Handles Encryption and Decryption
    /// </summary>
    static class PluginEncryptDecrypt
    {
        #region Fields
        /// <summary>
        /// Secret Value
        /// </summary>
        static string _passPhrase = "PLUGIN_PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// Salt Value - Something to confuse
        /// </summary>
        static string _saltValue = "PLUGIN_SALT_PLACEHOLDER";
        /// <summary>
        /// Hash for Encrypt Decrypt
        /// </summary>
        static string _hashAlgorithm = "SHA1";
        /// <summary>
        /// Number of Iterations to perform
        /// </summary>
        static int _passwordIterations = 2;
        /// <summary>
        /// Initialization vector
        /// </summary>
        static string _initVector = "PLUGIN_IV_PLC_16"; //initialization vector 
        /// <summary>
        /// Key size in bits
        /// </summary>
        static int _keySize = 256;
        #endregion
        #region Methods
        /// <summary>
        /// Runs the same steps as EncryptDecrypt.Decrypt but with this class's constants, so
        /// ciphertext made by EncryptDecrypt will not decrypt here. Unlike that method, this one is
        /// not an extension method.
        /// </summary>
        internal static string Decrypt(string encryptedSerial)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);
            byte[] encryptesText = Convert.FromBase64String(encryptedSerial);
            PasswordDeriveBytes userPassword = new PasswordDeriveBytes(_passPhrase, saltValueBytes, _hashAlgorithm, _passwordIterations);
            // Must match the derivation in Encrypt below exactly for plugin lines to round-trip.
            byte[] user_key = userPassword.GetBytes(_keySize / 8);
            RijndaelManaged cryptoProvider = new RijndaelManaged();
            cryptoProvider.Mode = CipherMode.CBC; //CBC not ECB
            ICryptoTransform cryptoTransform = cryptoProvider.CreateDecryptor(user_key, initVectorBytes);
            MemoryStream memStream = new MemoryStream(encryptesText);
            CryptoStream cryptoStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Read);
            byte[] userBytes = new byte[encryptesText.Length];

            int noOfDecryptedBytes = cryptoStream.Read(userBytes, 0, userBytes.Length);
            memStream.Close();
            cryptoStream.Close();
            string returningValue = Encoding.UTF8.GetString(userBytes, 0, noOfDecryptedBytes);
            return returningValue;
        }

        /// <summary>
        /// Used by CreateEncryptedLineToPluginFile; its output is read back by Decrypt above
        /// through ParseEncryptedLineToObject.
        /// </summary>
        internal static string Encrypt(string serial)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);
            byte[] encryptesText = Encoding.UTF8.GetBytes(serial);

            PasswordDeriveBytes userPassword = new PasswordDeriveBytes(_passPhrase, saltValueBytes, _hashAlgorithm, _passwordIterations);
            byte[] user_key = userPassword.GetBytes(_keySize / 8);

            RijndaelManaged cryptoProvider = new RijndaelManaged();
            cryptoProvider.Mode = CipherMode.CBC;

            ICryptoTransform cryptoTransform = cryptoProvider.CreateEncryptor(user_key, initVectorBytes);

            MemoryStream memoryStream = new MemoryStream();

            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);

            cryptoStream.Write(encryptesText, 0, encryptesText.Length);
            // Without this flush the padded final block would not reach the memory stream and the
            // ciphertext would be cut short.
            cryptoStream.FlushFinalBlock();

            byte[] user_keyBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();

            string returningValue = Convert.ToBase64String(user_keyBytes);
            return returningValue;
        }
        #endregion
    }
}
