using System.Collections.Generic;
using AutoUpdateDLL.com.galsavio.www;

namespace AutoUpdateDLL
{
    /// <summary>
    /// The answer of an update check: a newer version of the program, the plugin updates, or why
    /// there is no answer (licence expired, server not reached)
    /// </summary>
    public class AutoUpdateResult
    {
        public bool NewVersionExists { get; set; }
        public bool IsLicenseExpired { get; set; }
        public bool CouldNotReachDestination { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public List<PluginAutoUpdateInformation> PluginAutoUpdateResult { get; set; }
    }
}
