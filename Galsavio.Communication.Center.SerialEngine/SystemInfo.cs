using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Galsavio.Communication.Center.SerialEngine
{
    /// <summary>
    /// The machine fingerprint the machine ID is built from: a hash of hardware identifiers
    /// and the software name, 40 hexadecimal characters.
    /// </summary>
    internal sealed class SystemInfo
    {
        /// <summary>
        /// Fingerprint from the processor, board and BIOS ids read through WMI; throws where WMI is not available.
        /// </summary>
        internal string GetSystemInfo(string softwareName)
        {
            StringBuilder info = new StringBuilder(softwareName);
            foreach (string query in new string[] { "ProcessorId FROM Win32_Processor", "SerialNumber FROM Win32_BaseBoard", "SerialNumber FROM Win32_BIOS" })
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + query))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        info.Append(item.Properties[query.Split(' ')[0]].Value);
                    }
                }
            }
            return Hash(info.ToString());
        }

        /// <summary>
        /// Fingerprint from what the runtime tells of the machine, without WMI.
        /// </summary>
        internal string GetAlternativSystemInfo(string softwareName)
        {
            return Hash(softwareName + Environment.MachineName + Environment.ProcessorCount + Environment.OSVersion.Platform + Environment.Is64BitOperatingSystem);
        }

        private static string Hash(string value)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
            }
        }
    }
}
