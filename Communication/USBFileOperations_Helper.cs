/*
 * Decides which server files go to the connected device and keeps the device's record of received
 * files, using RAPI to move files between the device and the folder of the executing assembly,
 * which serves as local staging. Each record is a line name|length|crc|last write time in UTC.
 * HandleWhichFileToSend skips files whose name, length and checksum match a line in the local
 * DeviceFileInfo.dat; HandleWriteFileInfoAndSendToClient reads the device's record file, updates
 * or appends one line and copies the result back. The helper file is read with
 * GetDCCHelperFileLines, after Retry waits for it, and rewritten with UpdateDCCHelperFile.
 */
using System;
using System.Collections.Generic;
using OpenNETCF.Desktop.Communication;
using System.IO;
using System.Reflection;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Utility;

namespace Communication
{
    sealed class USBFileOperations_Helper
    {
        /// <summary>
        /// Handles the what files the server should send to the device
        /// </summary>
        /// <param name="fileHandler"> Handles a list of files on server</param>
        /// <param name="parameterValue"> If the connection is init.dca, than it is a list of all dsa files</param>
        /// <param name="deviceFileExist"> Whether the device file info file exists</param>
        /// <returns>Returns a list of fileinfos of the files we should send to the device.</returns>
        internal static List<ServerFileInfo> HandleWhichFileToSend(ServerFileHandler fileHandler, string parameterValue, bool deviceFileExist)
        {
            // Candidates come from the server file handler for the given parameter; with
            // deviceFileExist false every candidate is returned.
            List<ServerFileInfo> files = fileHandler.FindFiles(parameterValue);
            List<ServerFileInfo> fileToSend = new List<ServerFileInfo>();

            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            bool fileMatch = false;

            foreach (ServerFileInfo file in files)
            {
                if (deviceFileExist)
                {
                    try
                    {
                        // The local DeviceFileInfo.dat is reopened and scanned from the top for
                        // every candidate file.
                        using (StreamReader sr = new StreamReader(Path.Combine(currentDir, "DeviceFileInfo.dat")))
                        {
                            string line = "";
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Only the first line with this file name counts: a length or
                                // checksum mismatch breaks out with fileMatch false, so the file
                                // is sent. Example: the line app.bin|2048|77 matches a 2048-byte
                                // file with checksum 77, so that file is skipped.
                                if (line.Split('|')[0] == file.FileInfo.Name)
                                {
                                    // A matching name whose length or checksum field is not a
                                    // number throws FormatException, and a line with fewer than
                                    // three fields throws IndexOutOfRangeException; both reach the
                                    // caller.
                                    if (Convert.ToInt64(line.Split('|')[1]) != file.FileInfo.Length ||
                                        Convert.ToInt64(line.Split('|')[2]) != file.CrcChecksum)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        fileMatch = true;
                                        break;
                                    }
                                }
                            }

                            if (fileMatch)
                            {
                                // Reset before moving on, since the flag is shared across
                                // iterations of the outer loop.
                                fileMatch = false;
                                continue;
                            }
                            
                        }
                    }
                    catch (IOException exc)
                    {
                        throw exc;
                    }
                    catch (Exception exc)
                    {
                        throw exc;
                    }
                }
                fileToSend.Add(file);
            }
            return fileToSend;
        }
        /// <summary>
        /// Copies the device's record file to TmpDeviceFileInfoUpdate.dat, returns its lines and
        /// deletes the copy. A missing device file gives an empty list; a disconnected device gives
        /// ArgumentException, which HandleWriteFileInfoAndSendToClient passes on.
        /// </summary>
        private static List<string> ReadDeviceFileInfoFile(RAPI rapi, string deviceFileInfoPath)
        {
            try
            {
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                if (rapi.Connected)
                {
                    if (rapi.DeviceFileExists(deviceFileInfoPath))
                    {
                        List<string> deviceFileInfoStrings = new List<string>();
                        rapi.CopyFileFromDevice(
                            Path.Combine(currentDir, "TmpDeviceFileInfoUpdate.dat"),
                            deviceFileInfoPath,
                            true);

                        using (StreamReader sr = new StreamReader(Path.Combine(currentDir, "TmpDeviceFileInfoUpdate.dat")))
                        {
                            string line = "";
                            while ((line = sr.ReadLine()) != null)
                            {
                                deviceFileInfoStrings.Add(line);
                            }
                        }
                        File.Delete(Path.Combine(currentDir, "TmpDeviceFileInfoUpdate.dat"));
                        return deviceFileInfoStrings;
                    }
                    else
                    {
                        return new List<string>();
                    }
                }
                else
                {
                    throw new ArgumentException("Device not connected");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        internal static void UpdateDCCHelperFile(RAPI rapi, List<string> lines)
        {
            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            // GetTempFileName creates an empty file and returns a rooted path, so Path.Combine
            // yields that temp path and the assembly folder is not used.
            currentDir = Path.Combine(currentDir, Path.GetTempFileName());

            try
            {
                // When the device is not connected nothing is written or copied, no error is
                // raised, and the finally block still removes the temp file.
                if (rapi.Connected)
                {
                    using (StreamWriter sw = new StreamWriter(currentDir, false))
                    {
                        lines.ForEach(x => sw.WriteLine(x));
                    }
                    // The lines replace DCC_HelperFile.dll in the device's Personal folder, the
                    // same file GetDCCHelperFileLines reads.
                    rapi.CopyFileToDevice(currentDir, Path.Combine(rapi.GetDeviceSystemFolderPath(SystemFolders.Personal),
                        "DCC_HelperFile.dll"), true);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (File.Exists(currentDir))
                {
                    File.Delete(currentDir);
                }
            }
        }

        internal static List<string> GetDCCHelperFileLines(RAPI rapi)
        {
            // Three checks one second apart, so about two seconds pass before a missing file is
            // reported; each failed check also logs an error.
            bool result = Retry(() => DccHelperFileExists(rapi), new TimeSpan(0, 0, 1), 3);
            if (!result)
                throw new FileNotFoundException("The DCC Helper file was not found on the client, please restart client program");

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "DCC Helper file found!", null));

            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            // The device copy overwrites a local file of the same name in the assembly folder,
            // which stays there after reading.
            rapi.CopyFileFromDevice(
                Path.Combine(currentDir, "DCC_HelperFile.dll"),
                Path.Combine(rapi.GetDeviceSystemFolderPath(SystemFolders.Personal),
                "DCC_HelperFile.dll"),
                true);


            List<string> lines = new List<string>();
            using (StreamReader sr = new StreamReader(Path.Combine(currentDir, "DCC_HelperFile.dll")))
            {
                string line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines that are empty or only whitespace are dropped; kept lines are not
                    // trimmed.
                    if (line.Trim().Length > 0)
                    {
                        lines.Add(line);
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Calls actionToExecute up to maxAttempts times, sleeping retryInterval before each call
        /// after the first, and returns true at the first success. With 3 attempts and one second
        /// that is at most three calls and two sleeps; zero or fewer attempts return false without
        /// any call.
        /// </summary>
        internal static bool Retry(Func<bool> actionToExecute, TimeSpan retryInterval, int maxAttempts)
        {
            for (int retries = 0; retries < maxAttempts; retries++)
            {
                if (retries > 0)
                {
                    System.Threading.Thread.Sleep(retryInterval);
                }

                bool returnValue = actionToExecute();
                if (returnValue)
                    return returnValue;
            }

            return false;
        }

        internal static bool DccHelperFileExists(RAPI rapi)
        {
            // A missing file is logged as an error and reported as false, not thrown.
            string expectedFilePath = Path.Combine(rapi.GetDeviceSystemFolderPath(SystemFolders.Personal), "DCC_HelperFile.dll");
            bool returnValue = true;
            if (!rapi.DeviceFileExists(expectedFilePath))
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "", new FileNotFoundException("The DCC Helper file was not found on the client, please restart client program", "DCC_HelperFile.dll")));
                returnValue = false;
            }

            return returnValue;
        }

        internal static void HandleWriteFileInfoAndSendToClient(RAPI rapi, ServerFileInfo file, string deviceFileInfoPath)
        {
            bool hasUpdated = false;
            try
            {
                // Throws ArgumentException if the device is disconnected, before any local file is
                // written.
                List<string> deviceFileInfoStrings = ReadDeviceFileInfoFile(rapi, deviceFileInfoPath);

                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                using (StreamWriter sw = new StreamWriter(Path.Combine(currentDir, "DeviceFileInfoUpdate.dat"), false))
                {
                    if (deviceFileInfoStrings.Count > 0)
                    {
                        foreach (string line in deviceFileInfoStrings)
                        {
                            // Every line with this file name is replaced by a fresh record, so
                            // duplicates all become the same line; other lines are copied
                            // unchanged and in order.
                            if (line.Split('|')[0] == file.FileInfo.Name)
                            {
                                // Example: a 2048-byte file app.bin with checksum 77 becomes
                                // app.bin|2048|77|<last write time in UTC>.
                                string fileWriteLine = file.FileInfo.Name + '|' + file.FileInfo.Length + '|' + file.CrcChecksum + "|" + file.FileInfo.LastWriteTimeUtc;
                                sw.WriteLine(fileWriteLine);
                                hasUpdated = true;
                            }
                            else
                            {
                                sw.WriteLine(line);
                            }
                        }

                        // No line had this name, so the new record is appended after the existing
                        // ones.
                        if (!hasUpdated)
                        {
                            string fileWriteLine = file.FileInfo.Name + '|' + file.FileInfo.Length + '|' + file.CrcChecksum + "|" + file.FileInfo.LastWriteTimeUtc;
                            sw.WriteLine(fileWriteLine);
                        }
                    }
                    else
                    {
                        string fileWriteLine = file.FileInfo.Name + '|' + file.FileInfo.Length + '|' + file.CrcChecksum + "|" + file.FileInfo.LastWriteTimeUtc;
                        sw.WriteLine(fileWriteLine);
                    }
                    
                }
                // The rebuilt local file overwrites the device's record file; the local
                // DeviceFileInfoUpdate.dat is kept.
                rapi.CopyFileToDevice(Path.Combine(currentDir, "DeviceFileInfoUpdate.dat"), deviceFileInfoPath, true);
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
