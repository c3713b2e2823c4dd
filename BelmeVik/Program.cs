/*
 * Entry point that sets up logging, checks the license and runs the Windows service. Main sets the
 * thread culture and builds the server configuration. It configures the logger from the configured
 * path, level and file size, then reads license data through SerialEngine. The process exits if no
 * license data is read or if the version of the executable in the application directory differs
 * from the licensed version. It also exits if a first-run check of machine ID and activation key
 * fails. Otherwise the service runs with the license data and configuration, and any exception is
 * logged.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using Microsoft.Win32;
using System.IO.Compression;
using DataContractLibrary;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BelmeVik
{
    static class Program
    {
        static void Main()
        {
            DebugLogWriter.WriteLog("Initial startup", true);

            // Sets the main thread's culture to Danish with user overrides off, so
            // culture-sensitive formatting on this thread does not depend on the machine's
            // settings.
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("da-DK", false);
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;

            //Define current application directory.
            var applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            DebugLogWriter.WriteLog("Culture defined", true);

            // Tells the catch block whether the configured logger exists; until it is true, errors
            // go to ErrorLog.txt in the executable's directory.
            bool isLogSetup = false;

            try
            {
                DebugLogWriter.WriteLog("Creating Server Configuration", true);

                ServerConfiguration configurationFile = ServerConfigurationManager.CreateServerConfiguration(true);
                DebugLogWriter.WriteLog("Creating Server Configuration - Completed.", true);
                DebugLogWriter.WriteLog("Initializing Log engine", true);

                // Enum.Parse is case-sensitive here, so the configuration strings must match the
                // enum member names exactly, such as DEBUG or MB_20. A mismatch throws while
                // isLogSetup is still false, so the error is written to the fallback file.
                ILogSettings settings = new LogSettings(configurationFile.LogFilePath, (LogLevel)Enum.Parse(typeof(LogLevel), configurationFile.LogLevel),
                    (LogFileSize)Enum.Parse(typeof(LogFileSize), configurationFile.LogFileSize));

                // DebugLogWriter trace output is turned on only when the configured level is
                // DEBUG.
                DebugLogWriter.EnableTraceLogging(settings.LogLevel == LogLevel.DEBUG);

                Logger.Instance.SetLogSettings(settings);
                isLogSetup = true;

                Logger.Instance.Attach(new LogToFile(settings));

                DebugLogWriter.WriteLog("Initializing Log engine - Completed");
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "BelmeVik validating license"));
                DebugLogWriter.WriteLog("Initializing SN");
                SerialEngine sn = new SerialEngine("ENCRYPTION_SALT_PLACEHOLDER");
                DebugLogWriter.WriteLog("Initializing SN - Complted");
                var licInfo = sn.ReadHiddenFile();
                DebugLogWriter.WriteLog("Serial File Read.");
                // Without license data the process ends before any service starts.
                if (licInfo == null)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "An error occured while validating BelmeVik"));
                    System.Environment.Exit(0);
                }
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.DEBUG, "BelmeVik validated license"));

                //Verify version mismatch
                AssemblyName ver = AssemblyName.GetAssemblyName(Path.Combine(applicationDirectory, "Galsavio Communication Center.exe"));
                if (ver.Version.ToString() != licInfo.CurrentInstalledVersion)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "Current installed version mismatch license info"));
                    System.Environment.Exit(-1);
                }

                // The machine check runs only while the license is marked as first time, and never
                // for ACCESS_CONTROLLER licenses; once it passes, UpdateIsFirstTimeBool is called
                // with the license data.
                if (licInfo.IsFirstTime)
                {
                    DebugLogWriter.WriteLog("Is First time discovered.");
                    if (licInfo.LicenseType != LicenseType.ACCESS_CONTROLLER)
                    {
                        DebugLogWriter.WriteLog("Generating Machine ID");
                        string machineID = sn.GenerateMachineID();
                        DebugLogWriter.WriteLog("Generating ActivationKey");
                        // Two keys are computed: one from this machine's ID here and one from the
                        // ID stored in the license below. Either key may match the stored
                        // activation key.
                        string activationKey = sn.GenerateActivationKey(machineID, licInfo.LicenseType);
                        string alternativeActivationKey = string.Empty;
                        DebugLogWriter.WriteLog("Generating ActivationKey 2");
                        alternativeActivationKey = sn.GenerateActivationKey(licInfo.MachineID, licInfo.LicenseType);


                        // A volume license skips both checks. Otherwise this machine's ID must
                        // equal the licensed or the alternative ID, and one of the two computed
                        // keys must equal the stored key. For example, a matching ID with neither
                        // key matching still exits.
                        if (licInfo.IsVolumeLicense || ((machineID == licInfo.MachineID ||
                          machineID == licInfo.AlternativMachineID) &&
                          (licInfo.ActivationKey == activationKey || alternativeActivationKey == licInfo.ActivationKey)))
                        {
                            if (licInfo.LicenseType == LicenseType.USB)
                            {
                                // Changes only the configuration object that is later handed to
                                // the service.
                                configurationFile.CommunicationType = "USB";
                            }

                            DebugLogWriter.WriteLog("Disabling Is First Time.");
                            sn.UpdateIsFirstTimeBool(licInfo);
                        }
                        else
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "Invalid Machine ID or Activation Key"));
                            System.Environment.Exit(0);
                        }
                    }
                }
                

                DebugLogWriter.WriteLog("Initializing Service");
                ServiceBase[] ServicesToRun = new ServiceBase[] 
                { 
                    new ComCenterService(licInfo, configurationFile)
                };
                // ServiceBase.Run blocks until the service stops, so Main ends only after that.
                ServiceBase.Run(ServicesToRun);   
            }
            catch (Exception ex)
            {
                if (!isLogSetup)
                {
                    // Uses DEBUG level and a 20 MB file size so that the startup error is recorded
                    // even without a configuration.
                    LogSettings settings = new LogSettings(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), @"ErrorLog.txt"),
                        LogLevel.DEBUG, LogFileSize.MB_20);
                    Logger.Instance.SetLogSettings(settings);
                    Logger.Instance.Attach(new LogToFile(settings));
                }
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, ex.Message, ex));
            }

        }


        /// <summary>
        /// Writes winmgmt to DependOnService under the BelmeVik service key unless a non-empty
        /// string value is already read there. Any error is logged rather than thrown.
        /// </summary>
        static void CheckWMIDependencyCreated()
        {
            try
            {
                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\BelmeVik", true);
                bool dependencyExists = false;
                try
                {
                    string dependency = (string)serviceKey.GetValue("DependOnService");
                    if (!string.IsNullOrEmpty(dependency))
                        dependencyExists = true;

                }
                catch (Exception e) { }
                if (!dependencyExists)
                    serviceKey.SetValue("DependOnService", "winmgmt");

            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, ex.Message, ex));
            }
        }

        /// <summary>
        /// Maps configuration strings by exact match. For the level, Debug and None are recognized
        /// and any other value means ERROR. For the file size, MB_2, MB_5 and MB_10 are recognized
        /// and anything else means MB_20. When isFirstTime is true, the configuration is ignored
        /// and default LogSettings are returned.
        /// </summary>
        private static ILogSettings HandleLogInitialization(bool isFirstTime, ServerConfiguration config)
        {
            if (!isFirstTime)
            {
                LogLevel logLevel;
                if (config.LogLevel == "Debug")
                {
                    logLevel = LogLevel.DEBUG;
                }
                else if (config.LogLevel == "None")
                {
                    logLevel = LogLevel.NONE;
                }
                else
                {
                    logLevel = LogLevel.ERROR;
                }

                LogFileSize fileSize;
                if (config.LogFileSize == "MB_2")
                {
                    fileSize = LogFileSize.MB_2;
                }
                else if (config.LogFileSize == "MB_5")
                {
                    fileSize = LogFileSize.MB_5;
                }
                else if (config.LogFileSize == "MB_10")
                {
                    fileSize = LogFileSize.MB_10;
                }
                else
                {
                    fileSize = LogFileSize.MB_20;
                }
                return new LogSettings(config.LogFilePath, logLevel, fileSize);
            }
            return new LogSettings();
        }
    }
}
