/*
 * Fetches, writes, copies and deletes the activation key file for one serial number.
 * RequestDCIActivationKeys asks the license server client for key/value pairs,
 * CreateActivationKeyFile writes them with one Encrypt call per line to DCA/<serial>.dca beside
 * the executing assembly, and CopyActivationKeyFileToUpdateFolder places that file in an update
 * folder. The request, create and copy methods log their failures instead of throwing them, so
 * callers learn of errors only through the log or an empty result.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.Helper;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using DCC_SerialEngine;


namespace Communication
{
    internal static class DCAFileHandler
    {
        #region Internal methods
        /// <summary>
        /// Create activation key file.
        /// </summary>
        internal static string CreateActivationKeyFile(SerializableKeyValuePairOfStringString[] activationkeys, string serialNumber)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile", null));

            // The folder of the first module of this assembly, so the file lands next to the
            // executable rather than in the working directory.
            string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            string dcaPath = Path.Combine(currentDirectory, "DCA");
            // Example: serial ABC123 gives <assembly folder>\DCA\ABC123.dca; an existing file of
            // that name is overwritten by the writer below.
            string dcaFile = Path.Combine(dcaPath, serialNumber + ".dca");

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - CurrentDirectory: " + currentDirectory, null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA Path: " + dcaPath, null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA File: " + dcaFile, null));

            if (!Directory.Exists(dcaPath))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA Path not found - Creating path", null));
                // A failure here is logged and the method carries on; the writer below then fails
                // too, and that failure is logged as well.
                try
                {
                    Directory.CreateDirectory(dcaPath);
                }
                catch (Exception exc)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA Path not found - Error creating path!", null));
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                }

                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA Path not found - Path created!", null));
            }

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - Creating DCA File", null));
            try
            {
                // write data to file
                using (StreamWriter sw = new StreamWriter(dcaFile))
                {
                    // Each line goes separately through EncryptionDecryption.Encrypt: a header
                    // with the serial number, one Key|Value line per key, then a trailer holding
                    // the key count, so two keys give four lines.
                    sw.WriteLine(EncryptionDecryption.Encrypt("Licensed DCA File - " + serialNumber));

                    // A null activationkeys array fails here after the header was written; the
                    // exception is caught below, leaving a file with only that line.
                    foreach (SerializableKeyValuePairOfStringString key in activationkeys)
                    {
                        sw.WriteLine(EncryptionDecryption.Encrypt(key.Key + "|" + key.Value));
                    }

                    sw.WriteLine(EncryptionDecryption.Encrypt("Copyright Galsavio Technologies A/S - Number of Records: " + activationkeys.Length));
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - File not created!", null));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - DCA File successfully created!", null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CreatingActivationKeyFile - Completed", null));

            // The path is returned even when writing failed, because the error was only logged.
            return dcaFile;
        }

        /// <summary>
        /// Copy activation key file to update folder.
        /// </summary>
        /// <param name="activationKeyFile">Activation key file.</param>
        /// <param name="updatePath">Update path.</param>
        internal static void CopyActivationKeyFileToUpdateFolder(string activationKeyFile, string updatePath)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CopyActivationKeyFileToUpdateFolder - Copying DCA file.", null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CopyActivationKeyFileToUpdateFolder - Copy from: " + activationKeyFile, null));
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CopyActivationKeyFileToUpdateFolder - Copy to: " + updatePath, null));

            // Copy activation key
            try
            {
                // The copy keeps the file name and overwrites a file of that name already in
                // updatePath; an error is logged, not rethrown.
                File.Copy(activationKeyFile, Path.Combine(updatePath, Path.GetFileName(activationKeyFile)), true);
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CopyActivationKeyFileToUpdateFolder - Unable to copy DCA file.", null));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "CopyActivationKeyFileToUpdateFolder - DCA file successfully copied.", null));
        }

        /// <summary>
        /// Creates a registered web service connection and requests the
        /// Activation Keys from DCI server
        /// </summary>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="settings">Server settings used for the proxy.</param>
        /// <returns>The activation keys, or an empty array if the request failed.</returns>
        internal static SerializableKeyValuePairOfStringString[] RequestDCIActivationKeys(string serialNumber, ServerConfiguration settings)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Requsting DCI ActivationKeys", null));

            // Starting with an empty array means any failure below returns zero keys rather than
            // null.
            SerializableKeyValuePairOfStringString[] activationKeys = new SerializableKeyValuePairOfStringString[0];

            try
            {
                // The service client is disposed as the block ends, whether or not the call threw.
                using (GalsavioLicenseServer licenseServer = new GalsavioLicenseServer())
                {
                    // The proxy is derived from the server settings before the call, so the
                    // request goes out through it.
                    licenseServer.Proxy = NetworkHelper.GetProxy(settings);

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Requsting DCI ActivationKeys - Completed", null));

                    activationKeys = licenseServer.GetGalsavioCommunicationCenterClientDCILicenses(serialNumber);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Requsting DCI ActivationKeys - Failed", null));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }

            return activationKeys;
        }

        /// <summary>
        /// Delete all activation keys in the activation key file.
        /// </summary>
        /// <param name="activationKeyFile">Activation key file.</param>
        internal static void DeleteActivationKeyFile(string activationKeyFile)
        {
            // Removes the whole file; a missing file is skipped. Errors from File.Delete are not
            // caught here.
            if (File.Exists(activationKeyFile))
            {
                File.Delete(activationKeyFile);
            }
        } 
        #endregion
    }
}
