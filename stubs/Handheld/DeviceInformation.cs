// Stand-in for the handheld's device library: what kind of terminal this is. Windows Mobile is the
// running platform (Windows CE); the maker is the setting HANDHELD_MANUFACTURER (an environment variable).
using System;

namespace Galsavio.Communication.Center.Client.Device
{
    public static class DeviceInformation
    {
        public static bool IsWindowsMobile
        {
            get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
        }

        public static bool IsMotorola
        {
            get { return string.Equals(Environment.GetEnvironmentVariable("HANDHELD_MANUFACTURER"), "Motorola", StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>Name and version of a client program, read from its assembly at the given path.</summary>
    public static class DeviceApplicationInformation
    {
        public static string GetApplicationName(string executePath)
        {
            return System.Reflection.AssemblyName.GetAssemblyName(executePath).Name;
        }

        public static string GetCurrentVersion(string executePath)
        {
            return System.Reflection.AssemblyName.GetAssemblyName(executePath).Version.ToString();
        }
    }
}
