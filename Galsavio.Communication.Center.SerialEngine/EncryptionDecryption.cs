/*
 * Turns a string into Base64 AES-CBC ciphertext and back, using one fixed key setup shared by both
 * directions. Both methods derive a 32-byte key from the same passphrase, salt, hash name and
 * iteration count through PasswordDeriveBytes, and use the same 16-byte IV. Text is only readable
 * by Decrypt if all of these static values are unchanged since Encrypt produced it. Because the
 * key and IV never vary, the same plaintext always gives the same ciphertext. The setup-file
 * reader and writer, and the decoding of values passed into the license engine, all rely on this
 * pair.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Galsavio.Communication.Center.SerialEngine
{
    /// <summary>
    /// Class used to encrypt and decrypt message
    /// </summary>
    public sealed class EncryptionDecryption
    {
        // This value is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private static int _keySize = 256;
        // This value determines the number of iterations for the password bytes generation function.
        private static int _passwordIterations = 2;
        // Initialization vector; 16 ASCII characters give the 16 bytes required by the block size.
        private static string _initVector = "IV_PLACEHOLDER16";
        // Passphrase from which the encryption key is derived.
        private static string _passPhrase = "PASSPHRASE_PLACEHOLDER";
        // This value is used to determine the salt value
        private static string _saltValue = "SALT_PLACEHOLDER";
        // This constant string is the hash algorithm name
        private static string _hashAlgorithm = "SHA1";

        /// <summary>
        /// Encodes the input as UTF-8, encrypts it through a CryptoStream into memory and returns
        /// Base64. A null input makes Encoding.UTF8.GetBytes throw ArgumentNullException. An empty
        /// string still gives one full padding block, so the result is never empty.
        /// </summary>
        public static string Encrypt(string serial)
        {
            // Convert strings defining encryption key characteristics into byte
            // arrays. Let us assume that strings only contain ASCII codes.
            // If strings include Unicode characters, use Unicode, UTF7, or UTF8
            // encoding.
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
            // The salt must be byte-for-byte the same as in Decrypt, or the derived key differs
            // and decryption fails.
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);

            // Convert our plaintext into a byte array.
            // Let us assume that plaintext contains UTF8-encoded characters.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(serial);

            // Derive password, using SHA1 algorithm with pasword salt.
            PasswordDeriveBytes password = new PasswordDeriveBytes(_passPhrase,
                                                                    saltValueBytes,
                                                                    _hashAlgorithm,
                                                                    _passwordIterations);
            // Convert password to encryption key. Since we are using 256 bit key,
            // we need 32 bytes long key.
            byte[] keyBytes = password.GetBytes(_keySize / 8);

            // Initialize Rijndael key object. Default operating mode is CBC;
            // here we explicitly set it to CBC. The padding mode is PKCS7 which is
            // what most people use.
            RijndaelManaged symmetricKey = new RijndaelManaged();
            // Padding is left at the default PKCS7, so output is always a multiple of 16 bytes.
            // For example, 5 plaintext bytes give 16 ciphertext bytes and 24 Base64 characters,
            // and 16 bytes give 32.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate encryptor from the existing key bytes and initialization
            // vector. Key size will be defined based on the number of the key
            // bytes.
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

            // Define memory stream which will be used to hold encrypted data.
            MemoryStream memoryStream = new MemoryStream();
            // Define cryptographic stream (always use Write mode for encryption).

            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor,
            CryptoStreamMode.Write);

            // Nothing reaches the memory stream as a complete ciphertext until FlushFinalBlock
            // below pads and writes the last block. Calling ToArray before that would drop the
            // final block.
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Finish generating the cryptographic text.
            cryptoStream.FlushFinalBlock();

            // Convert our encrypted data from a memory stream into a byte array.
            byte[] cipherTextBytes = memoryStream.ToArray();

            // Close both streams.
            memoryStream.Close();
            // The ciphertext was already copied out by ToArray, so the order in which the streams
            // are closed does not affect the result.
            cryptoStream.Close();

            // Convert encrypted data into a base64-encoded string.
            string cipherText = Convert.ToBase64String(cipherTextBytes);

            // Return encrypted string.
            return cipherText;
        }

        /// <summary>
        /// Decrypt message using the key
        /// </summary>
        /// <param name="encryptedSerial"></param>
        /// <returns></returns>
        public static string Decrypt(string encryptedSerial)
        {
            // Every failure is rethrown unchanged. Text that is not valid Base64 raises
            // FormatException, and text made with other key settings usually fails on padding with
            // CryptographicException.
            try
            {
                // Convert strings defining encryption key characteristics into byte
                // arrays. Let us assume that strings only contain ASCII codes.
                // If strings include Unicode characters, use Unicode, UTF7, or UTF8
                // encoding.
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
                // Same ASCII conversion as in Encrypt; the key and IV must be rebuilt exactly as
                // they were there.
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(_saltValue);

                // Convert our ciphertext into a byte array.
                byte[] cipherTextBytes = Convert.FromBase64String(encryptedSerial);

                // First, we must create a password, from which the key will be
                // generated.
                // This password will be generated from the specified passphrase and
                // salt value. The password will be created using the specified hash
                // algorithm. Password creation can be done in several iterations.
                PasswordDeriveBytes password = new PasswordDeriveBytes(_passPhrase,
                                                                        saltValueBytes,
                                                                        _hashAlgorithm,
                                                                        _passwordIterations);

                // Use the password to generate pseudo-random bytes for the encryption
                // key. Specify the size of the key in bytes (instead of bits).
                byte[] keyBytes = password.GetBytes(_keySize / 8);

                // Create uninitialized Rijndael encryption object.
                RijndaelManaged symmetricKey = new RijndaelManaged();

                // It is reasonable to set encryption mode to Cipher Block Chaining
                // (CBC). Use default options for other symmetric key parameters.
                symmetricKey.Mode = CipherMode.CBC;

                // Generate decryptor from the existing key bytes and initialization
                // vector. Key size will be defined based on the number of the key
                // bytes.
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

                // Define memory stream which will be used to hold encrypted data.
                MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

                // Define cryptographic stream (always use Read mode for decryption).
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

                // Since at this point we don't know what the size of decrypted data
                // will be, allocate the buffer long enough to hold ciphertext;
                // plaintext is never longer than ciphertext.
                byte[] plainTextBytes = new byte[cipherTextBytes.Length];

                // Start decrypting.
                int decryptedByteCount = cryptoStream.Read(plainTextBytes,
                                                            0,
                                                            plainTextBytes.Length);

                // Close both streams.
                memoryStream.Close();
                // Only the first decryptedByteCount bytes of the buffer hold plaintext; the rest
                // of the buffer stays zero.
                cryptoStream.Close();

                // Convert decrypted data into a string.
                // Let us assume that the original plaintext string was UTF8-encoded.
                string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                // Decoding stops at decryptedByteCount, so the unused tail of the buffer is left
                // out of the string.
                return plainText;
            }
            catch (Exception)
            {
                // A bare throw keeps the original exception type and stack trace for the caller.
                throw;
            }
        }
    }
}
