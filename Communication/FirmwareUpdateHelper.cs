/*
 * Finds firmware updates on disk for supported scanner models. IsDeviceSupported accepts only a
 * fixed set of vendor and model names, compared case-insensitively. GetNewestFirmwareUpdatePath
 * looks under root/vendor/model for version-named subfolders that match a model-specific pattern
 * and returns the highest one, or null. IsFirmwareUpdateAvailable then parses that folder's name
 * as a version and compares it with the device's version string. The path from the second method
 * is the input the third expects.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.IO;
using Galsavio.Communication.Center.Utility.Versions;
using Version = Galsavio.Communication.Center.Utility.Versions.Version;

namespace Communication
{
    internal static class FirmwareUpdateHelper
    {
        internal static bool IsDeviceSupported(string deviceVendor, string deviceModel)
        {
            if (String.IsNullOrEmpty(deviceVendor) || String.IsNullOrEmpty(deviceModel))
                return false;

            // Lower-casing both sides makes matching case-insensitive, so "Skorpio" and "SKORPIO"
            // both count as supported.
            if (deviceVendor.ToLower() == "datalogic")
            {
                if (deviceModel.ToLower() == "newmemor" ||
                    deviceModel.ToLower() == "skorpio" ||
                    deviceModel.ToLower() == "memor x3" ||
                    deviceModel.ToLower() == "memor x3 pro")
                    return true;                 
            }

            return false;
        }

        /// <summary>
        /// This returns null when the vendor folder, the model folder or any matching version
        /// folder is missing.
        /// </summary>
        internal static string GetNewestFirmwareUpdatePath(string firmwareUpdatePath, string deviceVendor, string deviceModel)
        {
            string searchpath = Path.Combine(firmwareUpdatePath, deviceVendor);
            if(Directory.Exists(searchpath))
            {
                searchpath = Path.Combine(searchpath, deviceModel);
                List<string> updatepaths = new List<string>();                

                if (Directory.Exists(searchpath))
                {
                    // Only direct subfolders of the model folder are searched, filtered by the
                    // pattern chosen for the model.
                    updatepaths.AddRange(Directory.GetDirectories(searchpath, GetSearchPattern(deviceModel), SearchOption.TopDirectoryOnly));  

                    // The version folders are sorted by version, part by part as numbers, so the last
                    // one is the newest.
                    updatepaths.Sort((a, b) => new System.Version(Path.GetFileName(a)).CompareTo(new System.Version(Path.GetFileName(b))));
                    // For example, folders "1.9.5" and "1.10.2" sort with 1.10.2 last, because 10
                    // > 9 numerically, whereas a string sort would put 1.9.5 last.
                    if (updatepaths.Count > 0)
                        return updatepaths[updatepaths.Count - 1];                    
                }          
            }

            return null;
        }

        /// <summary>
        /// Each known model gets its own folder-name pattern; any other model falls back to a
        /// generic wildcard.
        /// </summary>
        private static string GetSearchPattern(string deviceModel)
        {
            if (deviceModel.ToLower() == "newmemor")
                return "?.??.???.????????";
            else if (deviceModel.ToLower() == "skorpio" || deviceModel.ToLower() == "memor x3" || deviceModel.ToLower() == "memor x3 pro")
                return "?.??.??.????????";

            return "*.*";
        }

        internal static bool IsFirmwareUpdateAvailable(string firmwareUpdatePath, string versionOnDevice)
        {
            // Both versions are parsed outside the try, so a bad version string throws out of this
            // method. Only the comparison failure is turned into false.
            Version deviceVersion = new Version(versionOnDevice);
            Version versionUpdate = new Version(Path.GetFileName(firmwareUpdatePath));

            try
            {
                // An IncompatibleVersionComparisonException from comparing the two versions is
                // treated as "no update available".
                return versionUpdate > deviceVersion;
            }
            catch (IncompatibleVersionComparisonException)
            {
                return false;
            }
        }
    }

}
