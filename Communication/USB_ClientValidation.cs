/*
 * Checks over a RAPI link whether the client program on the connected device is activated, by
 * pulling small marker files from the device and reading their first lines. ValidateClient first
 * finds the client's folder through a helper file in the device's Personal folder. It then reads
 * the software type from Software.dll and the activation text from Valid.dll, and passes both to
 * BaseValidatorClass. Each file is copied next to the running assembly, read, and deleted locally
 * in a finally block. Failures reach the caller as an ArgumentException carrying
 * DCS_USB_COULD_NOT_VALIDATE_CLIENT, while ArgumentExceptions raised along the way pass through
 * unchanged.
 */
using Galsavio.Communication.Center.Utility;
using System;
using OpenNETCF.Desktop.Communication;
using System.IO;
using System.Reflection;
using DCC_Validation;

namespace Communication
{
    internal sealed class USB_ClientValidation
    {
        internal USB_ClientValidation() { }

        /// <summary>
        /// Returns normally only when the client is a Display type or the activation check
        /// succeeds; every other outcome throws.
        /// </summary>
        internal static void ValidateClient(OpenNETCF.Desktop.Communication.RAPI rapi)
        {
            try
            {
                DCC_SerialEngine.ClientSoftwareType clientType;
                // Get current directory on terminal
                string currentDirectoryOnTerminal = GetCurrentDirectoryOnTerminal(rapi);

                // Read correct software if file exist
                if (!rapi.DeviceFileExists(Path.Combine(currentDirectoryOnTerminal, "Software.dll")))
                {
                    // Without Software.dll the type is None, and the activation check still runs
                    // with that type.
                    clientType = DCC_SerialEngine.ClientSoftwareType.None;
                }
                else
                {
                    clientType = GetClientSoftwareType(currentDirectoryOnTerminal, rapi);
                    // Display clients skip reading Valid.dll and the activation check entirely.
                    if (clientType == DCC_SerialEngine.ClientSoftwareType.Display)
                    {
                        return;
                    }
                }

                string encryptedString = ReadEncryptedValidationFile(currentDirectoryOnTerminal, rapi);

                if (!BaseValidatorClass.ValidateClientActivation(encryptedString, clientType))
                {
                    throw new ArgumentException(USBCommands.DCS_USB_COULD_NOT_VALIDATE_CLIENT);
                }

            }catch(ArgumentException)
            {
                // ArgumentExceptions, including the failed check just above, are rethrown without
                // logging or rewrapping.
                throw;
            }
            catch (Exception exp)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                // Other exceptions, such as a missing helper file or a RAPI error, are logged and
                // replaced, so the caller only has to handle one exception type with one message.
                throw new ArgumentException(USBCommands.DCS_USB_COULD_NOT_VALIDATE_CLIENT);
            }
        }

        private static string ReadEncryptedValidationFile(string currentDirectoryOnTerminal, RAPI rapi)
        {
            // The copy lands in the folder of the executing assembly's first module, so that
            // folder must be writable; all three readers use this same local path.
            string localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            if (rapi.DeviceFileExists(Path.Combine(currentDirectoryOnTerminal, "Valid.dll")))
            {
                try
                {
                    // CopyFileFromDevice takes the local target first and the device source
                    // second; passing true overwrites any leftover local copy.
                    rapi.CopyFileFromDevice(Path.Combine(localPath, "Valid.dll"), Path.Combine(currentDirectoryOnTerminal, "Valid.dll"), true);
                    using (StreamReader sr = new StreamReader(Path.Combine(localPath, "Valid.dll")))
                    {
                        // Only the first line is returned; an empty file yields null.
                        return sr.ReadLine();
                    }
                }
                catch (Exception exp)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                    throw;
                }
                finally
                {
                    // Delete file after completion
                    if (File.Exists(Path.Combine(localPath, "Valid.dll")))
                    {
                        File.Delete(Path.Combine(localPath, "Valid.dll"));
                    }
                }
            }
            else
            {
                // A missing Valid.dll produces the same message as a failed activation.
                throw new ArgumentException(USBCommands.DCS_USB_COULD_NOT_VALIDATE_CLIENT);
            }
        }

        /// <summary>
        /// Repeats the caller's existence check, so when called on its own it returns None rather
        /// than throwing if Software.dll is absent.
        /// </summary>
        private static DCC_SerialEngine.ClientSoftwareType GetClientSoftwareType(string currentDirectoryOnTerminal, RAPI rapi)
        {
            string localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            if (rapi.DeviceFileExists(Path.Combine(currentDirectoryOnTerminal, "Software.dll")))
            {
                try
                {
                    rapi.CopyFileFromDevice(Path.Combine(localPath, "Software.dll"), Path.Combine(currentDirectoryOnTerminal, "Software.dll"), true);
                    using (StreamReader sr = new StreamReader(Path.Combine(localPath, "Software.dll")))
                    {
                        // BaseValidatorClass.GetSoftwareType maps the first line of Software.dll
                        // to a client type.
                        return BaseValidatorClass.GetSoftwareType(sr.ReadLine());
                    }
                }
                catch (Exception exp)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                    throw;
                }
                finally
                {
                    // Delete file after completion
                    if (File.Exists(Path.Combine(localPath, "Software.dll")))
                    {
                        File.Delete(Path.Combine(localPath, "Software.dll"));
                    }
                }
            }
            else
            {
                return DCC_SerialEngine.ClientSoftwareType.None;
            }
            
        }

        /// <summary>
        /// Returns the folder part of the path written on the first line of DCC_HelperFile.dll in
        /// the device's Personal folder. For example, a first line of "\Program
        /// Files\Client\Client.exe" gives "\Program Files\Client", and an empty file gives null.
        /// </summary>
        private static string GetCurrentDirectoryOnTerminal(RAPI rapi)
        {
            string localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            try
            {
                // Get current directory on the terminal

                //Single DCC HelperFile containing path to client program.
                //Helper file is generated on first run of client program.
                if (!rapi.DeviceFileExists(Path.Combine(rapi.GetDeviceSystemFolderPath(SystemFolders.Personal), "DCC_HelperFile.dll")))
                {
                    // The missing helper file is logged here, and the exception thrown next is
                    // logged again by the catch below before it is rethrown.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "", new FileNotFoundException(USBCommands.DCS_ERROR_DCCHELPERFILE_NOT_FOUND, "DCC_HelperFile.dll")));
                    throw new FileNotFoundException(USBCommands.DCS_ERROR_DCCHELPERFILE_NOT_FOUND);
                }

                // Copy DCC_HelperFile to server
                rapi.CopyFileFromDevice(Path.Combine(localPath, "DCC_HelperFile.dll"), Path.Combine(rapi.GetDeviceSystemFolderPath(SystemFolders.Personal), "DCC_HelperFile.dll"), true);

                using (StreamReader sr = new StreamReader(Path.Combine(localPath, "DCC_HelperFile.dll")))
                {
                    return Path.GetDirectoryName(sr.ReadLine());
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                throw exp;
            }
            finally
            {
                // Delete DCC_HelperFile afterwards
                if (File.Exists(Path.Combine(localPath, "DCC_HelperFile.dll")))
                {
                    File.Delete(Path.Combine(localPath, "DCC_HelperFile.dll"));
                }
            }
        }


    }
}
