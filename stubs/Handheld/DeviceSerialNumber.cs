// Stand-in for the handheld's device library: the terminal is a device that this machine is not.
// The serial number it reports is the setting HANDHELD_SERIAL_NUMBER (an environment variable).
using System;

namespace Galsavio.Communication.Center.Client.Device
{
    public class DeviceSerialNumber
    {
        public static string GetSerialNumber()
        {
            return Environment.GetEnvironmentVariable("HANDHELD_SERIAL_NUMBER") ?? string.Empty;
        }
    }
}
