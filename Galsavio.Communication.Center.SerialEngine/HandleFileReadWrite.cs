/*
 * Reads and writes the encrypted setup file "DCS_Setup.dbf", which holds one encrypted line of
 * pipe-separated key=value pairs. UpdateFile serializes a UserActivationInfo into that format, and
 * WriteFile encrypts it and overwrites the file. ReadFile decrypts each line and returns only the
 * first, which UserActivationInfo.ParseDataString then parses. When no folder is given, both sides
 * use the directory of the executing assembly's first module.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.SerialEngine
{
	class HandleFileReadWrite
	{
		/// <summary>
		/// Resolves the folder holding the running assembly and reads the setup file from there.
		/// Any error from that lookup or from the overload passes through unchanged.
		/// </summary>
		internal static string ReadFile()
		{
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                return ReadFile(directory);
            }
            catch
            {
                throw;
            }
		}

        /// <summary>
        /// Here path is a folder, not a file. Every line is decrypted, but only the first is
        /// returned.
        /// </summary>
        internal static string ReadFile(string path)
        {
            try
            {
                string file = System.IO.Path.Combine(path, "DCS_Setup.dbf");
                // A missing file raises FileNotFoundException with the reinstall message. The
                // catch below rethrows it as it is.
                if (File.Exists(file))
                {
                    string line = "";
                    List<string> rows = new List<string>();

                    using (StreamReader reader = new StreamReader(file))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            // One undecryptable line anywhere in the file fails the whole read,
                            // even if it comes after the first line.
                            rows.Add(EncryptionDecryption.Decrypt(line));
                        }
                    }
                    // An empty file leaves rows empty, so this throws. The catch then reports it
                    // as a corrupted file.
                    return rows[0];
                }
                else
                {
                    throw new FileNotFoundException("The DCS Setup file could not be found, please reinstall your version of Galsavio Communication Center");
                }
            }
            catch (Exception e)
            {
                // Every failure is logged before it is rethrown. Anything other than a missing
                // file is replaced with FileNotFoundException carrying the corruption message, so
                // the original exception type is lost to callers.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, e.Message, e));
                if (e is FileNotFoundException)
                    throw;
                else
                    throw new FileNotFoundException("The DCS Setup file is curropted, please contact Galsavio Technologies A/S for more information");
            }
        }

        /// <summary>
        /// Here filePath is a full file path, and any existing file is overwritten with a single
        /// encrypted line. Encryption failures and write failures are both raised as
        /// AccessViolationException, with different messages.
        /// </summary>
        internal static void WriteFile(string filePath, string Data)
        {
            try
            {
                // An IOException from opening the file (for example a missing directory) happens
                // outside the inner try. It reaches the outer catch, where it is logged and
                // rethrown.
                using (StreamWriter sw = new StreamWriter(filePath, false))
                {
                    string message = null;
    				try
    				{
                        try
                        {
                            message = EncryptionDecryption.Encrypt(Data);
                        }
                        catch (Exception)
                        {
                            // Using this distinct exception lets the catch below pass the
                            // encryption failure through, instead of relabelling it as a
                            // permissions error.
                            throw new AccessViolationException("Could not encrypt string");
                        }

    					sw.WriteLine(message);
    				}
                    catch (AccessViolationException)
                    {
                        throw;
                    }
    				catch (Exception)
    				{
    					// Any failure while writing the line is reported with the permissions
    					// message, whatever the actual cause.
    					throw new AccessViolationException("Could not create LicenseFile, you do not have permissions to write to Windows System32");
    				}
                    finally
                    {
                        sw.Close();
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.WARNING, ex.Message, ex));
                throw;
            }
        }

		/// <summary>
		/// Serializes info into the key=value format that ParseDataString reads and overwrites the
		/// setup file. A null path means the assembly folder.
		/// </summary>
		internal static void UpdateFile(string path, UserActivationInfo info)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			
			// Use Danish culture for formatting
			CultureInfo ci = new CultureInfo("da-DK", false);
			// The culture change stays on the calling thread after this method returns. It also
			// affects formatting elsewhere on that thread.
			Thread.CurrentThread.CurrentCulture = ci;

			// Build string
			builder.Append("Day Activated=" + info.DateActivated.ToString("dd-MM-yyyy HH:mm:ss") + "|");
			builder.Append("MachineID=" + info.MachineID + "|");
			builder.Append("LicenseKey=" + info.LicenseKey + "|");
			builder.Append("LicenseType=" + info.LicenseType + "|");
			builder.Append("ActivationKey=" + info.ActivationKey + "|");
			builder.Append("MaxWIFIClients=" + info.MaxWIFIClients + "|");
			// IsFirstTime is always written as false, whatever info holds, so any call to
			// UpdateFile clears it in the stored file.
			builder.Append("IsFirstTime=false" + "|");
            // Booleans are written as "True" or "False", which the exact "True" comparisons in
            // ParseDataString expect. No value may contain '|'. A value containing '=' is cut at
            // that character when read back.
            builder.Append("IsTrial=" + info.IsTrial + "|");
            builder.Append("IsActivated=" + info.IsActivated + "|");
            builder.Append("AlternativMachineID=" + info.AlternativMachineID + "|");
            builder.Append("CurrentInstalledVersion=" + info.CurrentInstalledVersion + "|");
            builder.Append("LicenseDescription=" + info.LicenseDescription + "|");
            builder.Append("NumberOfRegisteredWifiClients=" + info.NumberOfRegisteredWifiClients + "|");
            builder.Append("LicenseCreatedDate=" + info.LicenseCreatedDate + "|");
            builder.Append("IsVolumeLicense=" + info.IsVolumeLicense);

            // This matches the folder ReadFile() uses, so writes with a null path land where the
            // parameterless read looks.
            if (path == null)
                path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            string filePath = System.IO.Path.Combine(path, "DCS_Setup.dbf");

			// Call write file
			WriteFile(filePath, builder.ToString());
		}
    }
}
