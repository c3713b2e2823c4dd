using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using AutoUpdateDLL.com.galsavio.www;

namespace AutoUpdateDLL
{
    /// <summary>
    /// Asks the licence server's web service for updates, and downloads them into
    /// BaseDirectory\AutoUpdate
    /// </summary>
    public class AutoUpdateManager
    {
        private static string AutoUpdateDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate"); }
        }

        /// <summary>
        /// Checks for a newer version and for updates of the given plugins (null: none).
        /// With checkLicenseExpiration the licence's expiry date is asked first: an expired licence
        /// gets IsLicenseExpired and nothing else. A server that cannot be reached gives
        /// CouldNotReachDestination.
        /// </summary>
        public static AutoUpdateResult CheckAutoUpdate(IWebProxy proxy, string licenseKey, string machineId, string version,
                                                       bool checkLicenseExpiration, List<PluginAutoUpdateInformation> plugins)
        {
            // Without a newer program version the result keeps the version that was checked
            var result = new AutoUpdateResult { Version = version };
            try
            {
                using (var server = new GalsavioLicenseServer { Proxy = proxy })
                {
                    if (checkLicenseExpiration)
                    {
                        // The server sends the expiry date as "dd-MM-yyyy"; none means no valid licence
                        string expireDate = server.GetExpireDate(licenseKey);
                        if (string.IsNullOrEmpty(expireDate) ||
                            DateTime.ParseExact(expireDate, "dd-MM-yyyy", CultureInfo.InvariantCulture) <= DateTime.Now)
                        {
                            result.IsLicenseExpired = true;
                            return result;
                        }
                    }

                    // Version, file name and file size of a newer version; null when this one is the newest
                    string[] manifest = server.GetManifestFile(licenseKey, machineId, version);
                    if (manifest != null)
                    {
                        result.NewVersionExists = true;
                        result.Version = manifest[0];
                        result.FileName = manifest[1];
                        result.FileSize = long.Parse(manifest[2], CultureInfo.InvariantCulture);
                    }

                    if (plugins != null && plugins.Count != 0)
                    {
                        result.PluginAutoUpdateResult = new List<PluginAutoUpdateInformation>(
                            server.CheckForPluginsAutoupdate(licenseKey, machineId, plugins.ToArray()));
                    }
                }
            }
            catch (WebException)
            {
                result.CouldNotReachDestination = true;
            }
            return result;
        }

        /// <summary>
        /// Downloads the program's update file into the AutoUpdate folder
        /// </summary>
        public void HandleDownloadUpdate(IWebProxy proxy, string licenseKey, string machineId, string version, string fileName)
        {
            Download(proxy, fileName, server => server.GetGalsavioComCenterUpdate(licenseKey, machineId, version, fileName));
        }

        /// <summary>
        /// Downloads a plugin's update file into the AutoUpdate folder, when it has an update
        /// </summary>
        public void HandleDownloadPluginUpdate(IWebProxy proxy, string licenseKey, string machineId, PluginAutoUpdateInformation plugin)
        {
            if (!plugin.HasUpdate)
                return;

            Download(proxy, plugin.PluginFilename, server => server.DownloadGalsavioPlugin(licenseKey, machineId, plugin.PluginId));
        }

        /// <summary>
        /// Every failure is thrown as an ArgumentException with a message to show
        /// </summary>
        private static void Download(IWebProxy proxy, string fileName, Func<GalsavioLicenseServer, byte[]> download)
        {
            try
            {
                byte[] file;
                using (var server = new GalsavioLicenseServer { Proxy = proxy })
                {
                    file = download(server);
                }

                if (file == null)
                    throw new ArgumentException("The update file " + fileName + " could not be downloaded\n\nPlease try again or contact Galsavio Technologies A/S");

                Directory.CreateDirectory(AutoUpdateDirectory);
                File.WriteAllBytes(Path.Combine(AutoUpdateDirectory, fileName), file);
            }
            catch (WebException exc)
            {
                throw new ArgumentException("Could not connect to Galsavio Communication Center Update Service", exc);
            }
            catch (Exception exc) when (!(exc is ArgumentException))
            {
                throw new ArgumentException("An error occured while downloading the update file " + fileName + "\n\n" + exc.Message, exc);
            }
        }
    }
}
