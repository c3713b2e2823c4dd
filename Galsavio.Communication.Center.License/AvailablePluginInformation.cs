/*
 * Describes one plugin known to the license system and round-trips it through a single encrypted,
 * pipe-separated line. ParseEncryptedLineToObject decrypts a line with PluginEncryptDecrypt,
 * splits it into key=value fields and fills a new instance. CreateEncryptedLineToPluginFile writes
 * the same keys back and encrypts them, so the two must keep identical key spellings. Property
 * setters raise PropertyChanged so bound views can refresh, and CompareTo matches instances only
 * by their decrypted module id.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace Galsavio.Communication.Center.License
{
    /// <summary>
    /// Defines a Module not yet installed
    /// </summary>
    public sealed class AvailablePluginInformation : INotifyPropertyChanged
    {

        #region Fields
        /// <summary>
        /// Is the Module installed on the user's PC or not
        /// </summary>
        bool _isPluginInstalled;

        /// <summary>
        /// Are we licensed to the plugin
        /// </summary>
        bool _hasLicenseToPlugin;

        /// <summary>
        /// Module name
        /// </summary>
        string _pluginName;

        /// <summary>
        /// Description
        /// </summary>
        string _pluginDescription;

        /// <summary>
        /// Is available for being downloaded
        /// </summary>
        bool _isAvailableForDownload;


        /// <summary>
        /// Module version
        /// </summary>
        string _pluginVersion;
        #endregion

        #region Properties
        /// <summary>
        /// Read from and written back to the encrypted plugin line; like the other auto-properties
        /// here, its setter raises no change notification.
        /// </summary>
        public string MachineId { get; internal set; }
        /// <summary>
        /// License Key (normalized)
        /// </summary>
        public string LicenseKey { get; internal set; }

        /// <summary>
        /// Decrypted Module Id
        /// </summary>
        public string DecryptedModuleId { get; internal set; }

        /// <summary>
        /// Standard Galsavio plugin
        /// </summary>
        public bool IsGalsavioStandardPlugin { get; internal set; }

        /// <summary>
        /// Reads a line from the plugin information / renewallist from server
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        internal static AvailablePluginInformation ParseEncryptedLineToObject(string line)
        {
            // The input must be Base64 text produced by PluginEncryptDecrypt.Encrypt; anything
            // else fails during decryption before any field is read.
            line = PluginEncryptDecrypt.Decrypt(line);

            // Fields are separated by '|' and each holds key=value, so no value may itself contain
            // '|' or '='. A value containing '=' keeps only the text between the first and second
            // '='.
            var temp = line.Split('|').ToList();
            // Fields are found by key prefix rather than by position, so their order does not
            // matter and the leading PluginInformation token written by
            // CreateEncryptedLineToPluginFile is simply ignored.
            var pluginVersion = temp.Find(x => x.StartsWith("PluginVersion"));
            if (pluginVersion == null)
                pluginVersion = "1.0.0.0";
            else
            {
                pluginVersion = pluginVersion.Split('=')[1];
            }
           // Every field other than PluginVersion and IsPluginInstalled must be present, because a
           // missing key makes Find return null and the following Split throws
           // NullReferenceException. bool.Parse ignores case, so the True and False text written
           // by the encoder reads back correctly.
           return new AvailablePluginInformation()
           {
               MachineId = temp.Find(x => x.StartsWith("MachineId")).Split('=')[1],
               LicenseKey = temp.Find(x => x.StartsWith("LicenseKey")).Split('=')[1],
               PluginName = temp.Find(x => x.StartsWith("PluginName")).Split('=')[1],
               DecryptedModuleId = temp.Find(x => x.StartsWith("PluginId")).Split('=')[1],
               PluginDescription = temp.Find(x => x.StartsWith("PluginDescription")).Split('=')[1],
               IsGalsavioStandardPlugin = bool.Parse(temp.Find(x => x.StartsWith("IsGalsavioStandardPlugin")).Split('=')[1]),
               HasLicenseToPlugin = bool.Parse(temp.Find(x => x.StartsWith("HasLicensetoPlugin")).Split('=')[1]),
               IsAvailableForDownload = bool.Parse(temp.Find(x => x.StartsWith("IsAvailableForDownload")).Split('=')[1]),
               IsPluginInstalled = (temp.Find(x => x.StartsWith("IsPluginInstalled")) == null) ? false : bool.Parse(temp.Find(x => x.StartsWith("IsPluginInstalled")).Split('=')[1]),
               PluginVersion = pluginVersion   
           };
        
        }

        /// <summary>
        /// Returns this class as an encrypted line for the pluginfile
        /// </summary>
        /// <returns></returns>
        internal string CreateEncryptedLineToPluginFile()
        {
            // Builds the plain line in the exact key=value|... layout that
            // ParseEncryptedLineToObject expects; the leading PluginInformation token carries no
            // value.
            StringBuilder castString = new StringBuilder();
            castString.Append("PluginInformation").Append("|");
            castString.Append("MachineId=").Append(MachineId).Append("|");
            castString.Append("LicenseKey=").Append(LicenseKey).Append("|");
            castString.Append("PluginName=").Append(PluginName).Append("|");
            castString.Append("PluginId=").Append(DecryptedModuleId).Append("|");
            castString.Append("PluginDescription=").Append(PluginDescription).Append("|");
            castString.Append("IsGalsavioStandardPlugin=").Append(IsGalsavioStandardPlugin).Append("|");
            // The key is spelled with a lower-case "to" both here and in the parser; changing one
            // without the other makes parsing throw.
            castString.Append("HasLicensetoPlugin=").Append(HasLicenseToPlugin).Append("|");
            castString.Append("IsAvailableForDownload=").Append(IsAvailableForDownload).Append("|");
            // Booleans append as True or False, which bool.Parse reads back.
            castString.Append("IsPluginInstalled=").Append(IsPluginInstalled).Append("|");
            // The last field has no trailing separator, so splitting the line yields no empty
            // trailing entry.
            castString.Append("PluginVersion=").Append(PluginVersion);
            // Encrypted with the plugin constants rather than those in EncryptDecrypt, so only
            // PluginEncryptDecrypt.Decrypt can read the result.
            return PluginEncryptDecrypt.Encrypt(castString.ToString());
        }
        #endregion

        /// <summary>
        /// Same PluginId
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool CompareTo(InstalledPluginInformation info)
        {
            // Ordinal, case-sensitive comparison of the decrypted module ids. It throws
            // NullReferenceException when info or its id is null, and returns false when only this
            // instance's id is null.
            return info.DecryptedModuleId.Equals(DecryptedModuleId);
        }
        /// <summary>
        /// Same PluginId
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool CompareTo(AvailablePluginInformation info)
        {
            // Follows the same id rule as the overload above, applied to two available plugins.
            return info.DecryptedModuleId.Equals(DecryptedModuleId);
        }


        #region INotifyPropertyChanged Members

        /// <summary>
        /// Are we license to the plugin
        /// </summary>
        public bool HasLicenseToPlugin
        {
            get { return _hasLicenseToPlugin; }
            internal set { _hasLicenseToPlugin = value; OnPropertyChanged("HasLicenseToPlugin"); }
        }


        /// <summary>
        /// Is the Module installed on the user's PC or not
        /// </summary>
        public bool IsPluginInstalled
        {
            get { return _isPluginInstalled; }
            internal set { _isPluginInstalled = value; OnPropertyChanged("IsPluginInstalled"); }
        }
        /// <summary>
        /// Module name
        /// </summary>
        public string PluginName
        {
            get { return _pluginName; }
            set { _pluginName = value; OnPropertyChanged("PluginName"); }
        }
        /// <summary>
        /// Description
        /// </summary>
        public string PluginDescription
        {
            get { return _pluginDescription; }
            set { _pluginDescription = value; OnPropertyChanged("PluginDescription"); }
        }
        /// <summary>
        /// Is available for being downloaded
        /// </summary>
        public bool IsAvailableForDownload
        {
            get { return _isAvailableForDownload; }
            set { _isAvailableForDownload = value; OnPropertyChanged("IsAvailableForDownload"); }
        }

        /// <summary>
        /// Module version
        /// </summary>
        public string PluginVersion
        {
            get { return _pluginVersion; }
            set { _pluginVersion = value; OnPropertyChanged("PluginVersion"); }
        }

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, so setting properties on an
        /// object nobody observes, as during parsing, does nothing extra.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

    }
}
