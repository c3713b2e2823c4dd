/*
 * Reads and writes the encrypted one-line activation files kept in a program directory.
 * Software.dll holds a software type name, and Valid.dll holds serial number, activation key,
 * activation flag and software type joined by '|'. GenerateHiddenFile builds that pipe-separated
 * line and encrypts it with EncryptionDecryption.Encrypt. Both readers decrypt with
 * DecryptActivationKey.Decrypt, so a generated file reads back only if the two agree.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DCC_SerialEngine;
using System.Windows.Forms;

namespace DCC_Validation
{
    class ActivationFileHelper
    {
        /// <summary>
        /// Read and decrypt the software type file in the given directory
        /// </summary>
        internal static ClientSoftwareType ReadSoftwareTypeFile(string currentDirectory)
        {
            try
            {
                // A missing file is not an error; the enum's default value is returned instead.
                if (!File.Exists(Path.Combine(currentDirectory, "Software.dll")))
                    return default(ClientSoftwareType);
                string decryptedString = "";
                using (var reader = new StreamReader(Path.Combine(currentDirectory, "Software.dll")))
                {
                    decryptedString = DecryptActivationKey.Decrypt(reader.ReadLine());
                }
                // Parsing ignores case, and a name not defined in ClientSoftwareType makes
                // Enum.Parse throw, which the catch passes on to the caller.
                return (ClientSoftwareType)Enum.Parse(typeof(ClientSoftwareType), decryptedString, true);
            }
            catch (Exception x)
            {
               throw x;
            }
        }
        /// <summary>
        /// Read and decrypt Valid.dll in the given directory
        /// </summary>
        internal static ValidationObject ReadGeneratedFile(string currentDirectory)
        {
            string activationFile = Path.Combine(currentDirectory,"Valid.dll");
            if (!File.Exists(activationFile))
                return null;
            ValidationObject validation;
            // Unlike ReadSoftwareTypeFile, any failure here, such as bad base64 or too few fields,
            // yields null instead of an exception.
            try
            {
                validation = new ValidationObject();
                string serial;
                using (var reader = new StreamReader(activationFile))
                {
                    serial = reader.ReadLine();
                    serial = DecryptActivationKey.Decrypt(serial);
                    // Fields are read in the order GenerateHiddenFile writes them: serial, key,
                    // flag, type.
                    validation.SerialNumber = serial.Split('|')[0];
                    validation.ActivationKey = serial.Split('|')[1];
                    // Only the exact lowercase text "true" counts as activated.
                    validation.IsActivated = serial.Split('|')[2] == "true" ? true : false;
                    validation.SoftwareType = (ClientSoftwareType)Enum.Parse(typeof(ClientSoftwareType), serial.Split('|')[3], true);
                }
            }
            catch (Exception)
            {
                validation = null;
            }
            return validation;
        }
        /// <summary>
        /// Generate file containing the serial number of the device. This file is encrypted.
        /// </summary>
        internal static void GenerateHiddenFile(string serialNumber, ClientSoftwareType softwareType, string filePath, string activationKey)
        {
            try
            {
                // Passing false overwrites any existing file instead of appending to it.
                using (var writer = new StreamWriter(filePath, false))
                {
                    var contentToEncrypt = new System.Text.StringBuilder();
                    contentToEncrypt.Append(serialNumber).Append("|");
                    contentToEncrypt.Append(activationKey).Append("|");
                    // The flag is always written as true, so files made here always read back as
                    // activated.
                    contentToEncrypt.Append("true").Append("|");
                    contentToEncrypt.Append(softwareType);
                    writer.WriteLine(EncryptionDecryption.Encrypt(contentToEncrypt.ToString()));
                }
            }
            catch (Exception x)
            {
                throw x;
            }
        }
        
    }
}
