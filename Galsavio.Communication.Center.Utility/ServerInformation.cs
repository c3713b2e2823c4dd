using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using System.IO;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// This class cotains the server information
    /// </summary>
    public class ServerInformation
    {
        /// <summary>
        /// Gets the current cluster ip address if any
        /// </summary>
        private static IEnumerable<string> ClusterServerIPAddress
        {
            get { try
            {
                List<string> result = new List<string>();

                //Search for clusters
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\MicrosoftNLB", "SELECT * FROM MicrosoftNLB_ClusterSetting");

                //Loop throug them
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The cast assumes ClusterIPAddress is a string; a null value is added to the
                    // list as is.
                    result.Add((string)queryObj["ClusterIPAddress"]);
                    
                }
                return result;
            }
            catch (Exception)
            {
                // Any failure, such as the MicrosoftNLB namespace being absent on a machine
                // without load balancing, yields null rather than an empty list, so callers must
                // check for null.
                return null;
            }
            }
        }

        #region Public Methods
        /// <summary>
        /// Get the Ip address of the local machine as a string
        /// Will filter out ipv6 addresses
        /// </summary>
        /// <returns>ipaddress</returns>
        public static IEnumerable<string> GetAvailableIPAddresses(bool includeCluster)
        {
            Collection<string> ips = new Collection<string>();
           IPHostEntry hostEntries = Dns.GetHostEntry(Dns.GetHostName());            

            foreach (IPAddress ip in hostEntries.AddressList)
            {
                if (!ip.IsIPv6LinkLocal
                    && !ip.IsIPv6Multicast
                    && !ip.IsIPv6SiteLocal
                    && ip.AddressFamily != AddressFamily.InterNetworkV6
                    && ip.ToString().Length > 7)
                {
                    ips.Add(ip.ToString());
                }
            }

            //Add a possible cluster ip address
            if (includeCluster)
            {
                // Read once into a local because each read of the property runs a new WMI query.
                IEnumerable<string> clusterAddresses = ClusterServerIPAddress;
                if (clusterAddresses != null)
                    clusterAddresses.ToList().ForEach(x => ips.Add(x));
            }

            return ips;
        }

        /// <summary>
        /// Returns true if the drive is network drive
        /// </summary>
        /// <param name="drive">THe user drive. Should be something like C:</param>
        /// <returns>True if the drive is network drive</returns>
        public static bool IsNetworkDrive(string drive)
        {
            // Compares DriveInfo's text, such as "C:\", with the argument case-insensitively and
            // without a trailing backslash, so "C:" matches too, and counts only network drives.
            return DriveInfo.GetDrives().Where(d => d.ToString().TrimEnd('\\').ToLower() == drive.TrimEnd('\\').ToLower() && d.DriveType == DriveType.Network).ToList().Count == 1 ? true : false;           
        }
        #endregion

        /// <summary>
        /// Gets the current windows platform
        /// </summary>
        private static OSVersion OSPlatform
        {
            get
            {
                OperatingSystem osInfo = Environment.OSVersion;

                // Only the Win32Windows and Win32NT platforms map to a value; any other platform,
                // or an unlisted major or minor version, falls through to the exception.
                switch (osInfo.Platform)
                {
                    case PlatformID.Win32Windows:
                        /* Test for the Windows 95, 98, 98 SE, or ME. */
                        switch (osInfo.Version.Minor)
                        {
                            case 0:
                                return OSVersion.Win95;
                            case 10:
                                return OSVersion.Win98;
                            case 90:
                                return OSVersion.WinME;
                        } break;

                    case PlatformID.Win32NT:
                        switch (osInfo.Version.Major)
                        {
                            case 3:
                                return OSVersion.WinNT351;
                            case 4:
                                return OSVersion.WinNT4;
                            case 5:
                                // Any 5.x other than 5.0 is reported as XP, so 5.2 returns WinXP
                                // and Win2003 is never produced.
                                if (osInfo.Version.Minor == 0)
                                    return OSVersion.Win2000;
                                else
                                    return OSVersion.WinXP;
                            // Every 6.x version, including 6.1 and later, is reported as Vista.
                            case 6:
                                return OSVersion.Vista;
                        } break;
                }

                // Reached for unrecognised versions, so IsWindowsVista throws instead of returning
                // false on those systems.
                throw new ArgumentException("Cannot retreive system information");
            }
        }

        public enum OSVersion
        {
            Win32s,
            Win95,
            Win98,
            WinME,
            WinNT351,
            WinNT4,
            Win2000,
            WinXP,
            Win2003,
            WinCE,
            Vista
        }


        /// <summary>
        /// Returns the system folder on a computer, even if it's a 64bit system folder
        /// </summary>
        public static string GetSystemFolder
        {
            get
            {
                string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

                // When the process runs under WOW64 the folder ends in SysWOW64; this swaps the
                // last path segment, e.g. C:\Windows\SysWOW64 becomes C:\Windows\System32.
                if (systemFolder.EndsWith("Syswow64", StringComparison.OrdinalIgnoreCase))
                    systemFolder = systemFolder.Substring(0, systemFolder.LastIndexOf("\\")) + "\\System32";

                return systemFolder;
            }
        }


        /// <summary>
        /// Returns true if the system is os is windows vista
        /// </summary>
        public static bool IsWindowsVista
        {
            get { return OSPlatform == OSVersion.Vista; }
        }

        /// <summary>
        /// Summary:
        /// The method  returns 
        /// true only if the ActiveSync Driver is
        /// installed in the system. This method will reads the registry       
        /// </summary>        
        public static bool IsActiveSyncInstalled
        {
            get
            {
                RegistryKey localMachine = Registry.LocalMachine;
                string subKeyName = @"SOFTWARE\Microsoft\Windows CE Services";
                string keyName = "MajorVersion";
                try
                {
                    RegistryKey subKey = localMachine.OpenSubKey(subKeyName);
                    // A missing key or a missing MajorVersion value both count as not installed;
                    // only the value's presence matters, not its contents.
                    if (subKey == null)
                    {
                        return false;
                    }
                    object value = subKey.GetValue(keyName);
                    if (value == null)
                    {
                        return false;
                    }
                    return true;

                }
                catch (Exception)
                {
                    // Access or security errors while reading the registry are also reported as
                    // not installed.
                    return false;
                }
            }
        }

    }
}
