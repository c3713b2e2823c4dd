/*
 * Holds one installed plugin's license and installation record and round-trips it through an
 * encrypted line of pipe-separated key=value pairs. CastInformationToObject builds a new record
 * from a loaded plugin. CreateEncryptedLineToPluginFile writes the record, and
 * ParseEncryptedLineToObject reads it back, taking PluginVersion from the assembly file at the
 * stored path. Only IsPluginEnabled and ErrorDescription raise PropertyChanged. DisablePlugin
 * changes both and also sets HasError.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Galsavio.Communication.Center.License
{
    public sealed class InstalledPluginInformation : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// Backing field for IsPluginEnabled. The factory methods set the property inside object
        /// initializers, before any handler can be attached, so those writes notify no one.
        /// </summary>
        private bool _isPluginEnabled;
        private string _errorDescription;
        #endregion

        #region Properties

        public string MachineId
        {
            get; internal set;
        }

        public string LicenseKey
        {
            get; internal set;
        }

        public string UniquePluginGuid
        {
            get; internal set;
        }

        public string InstallationPath
        {
            get; internal set;
        }

        public string DecryptedModuleId
        {
            get; internal set;
        }

        public string PluginName
        {
            get; internal set;
        }

        public bool IsWindowsService
        {
            get; internal set;
        }

        public bool IsAssociatedWithWindowsService
		{
			get; internal set;
		}

		public string ServiceUniquePluginGuid
        {
            get; internal set;
        }

        public string ServiceControllerName
        {
            get; internal set;
        }

        /// <summary>
        /// Not part of the stored line, so a record returned by ParseEncryptedLineToObject has this
        /// as null until a caller assigns it.
        /// </summary>
        public Core.Plugin.IUIPlugin UserInterfacePlugin
        {
            get; set;
        }

        public string PluginDescription
        {
            get; internal set;
        }

        /// <summary>
        /// Unlike IsPluginEnabled and ErrorDescription, changing this raises no PropertyChanged.
        /// </summary>
        public bool HasError
        {
            get; set;
        }

        public bool IsPluginEnabled
        {
            get
            {
                return _isPluginEnabled;
            }

            set
            {
                _isPluginEnabled = value;
                OnPropertyChanged("IsPluginEnabled");
            }
        }

        public string ErrorDescription
        {
            get
            {
                return _errorDescription;
            }

            set
            {
                _errorDescription = value;
                OnPropertyChanged("ErrorDescription");
            }
        }

        public string PluginVersion
        {
            get;internal set;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Each field is taken from the first segment that starts with its key name. Its value is
        /// the text between the first and second '=' in that segment. A missing required key makes
        /// Find return null and the Split call throw. HasError and ErrorDescription are optional
        /// and default to false and empty. The leading "InstalledPlugin" tag and the stored
        /// PluginVersion segment are never read.
        /// </summary>
        internal static InstalledPluginInformation ParseEncryptedLineToObject(string line)
        {
            line = PluginEncryptDecrypt.Decrypt(line);
            // For example, "InstalledPlugin|MachineId=M1|LicenseKey=K1|..." splits into
            // "InstalledPlugin", "MachineId=M1", "LicenseKey=K1" and so on.
            List<string> list = line.Split(new char[] { '|' }).ToList<string>();
            var result = new InstalledPluginInformation()
            {
                MachineId = list.Find(x => x.StartsWith("MachineId")).Split(new char[] { '=' })[1],
                LicenseKey = list.Find(x => x.StartsWith("LicenseKey")).Split(new char[] { '=' })[1],
                UniquePluginGuid = list.Find(x => x.StartsWith("UniquePluginGuid")).Split(new char[] { '=' })[1],
                InstallationPath = list.Find(x => x.StartsWith("Path")).Split(new char[] { '=' })[1],
                PluginName = list.Find(x => x.StartsWith("PluginName")).Split(new char[] { '=' })[1],
                DecryptedModuleId = list.Find(x => x.StartsWith("DecryptedModuleId")).Split(new char[] { '=' })[1],
                IsWindowsService = Boolean.Parse(list.Find(x => x.StartsWith("IsWindowsService")).Split(new char[] { '=' })[1]),
                ServiceUniquePluginGuid = list.Find(x => x.StartsWith("AssociatedServiceUniquePluginGuid")).Split(new char[] { '=' })[1],
                ServiceControllerName = list.Find(x => x.StartsWith("AssociatedServiceControllerName")).Split(new char[] { '=' })[1],
                IsPluginEnabled = Boolean.Parse(list.Find(x => x.StartsWith("IsPluginEnabled")).Split(new char[] { '=' })[1]),
                PluginDescription = list.Find(x => x.StartsWith("PluginDescription")).Split(new char[] { '=' })[1],
				IsAssociatedWithWindowsService = Boolean.Parse(list.Find(x => x.StartsWith("IsAssociatedWithWindowsService")).Split(new char[] { '=' })[1]),
                HasError = list.Find(x => x.StartsWith("HasError")) != null ? Boolean.Parse(list.Find(x => x.StartsWith("HasError")).Split(new char[] { '=' })[1]) : false,
                ErrorDescription = list.Find(x => x.StartsWith("ErrorDescription")) != null ? list.Find(x => x.StartsWith("ErrorDescription")).Split(new char[] { '=' })[1] : string.Empty
            };
            // The version comes from the assembly metadata of the file at InstallationPath, not
            // from the line. GetAssemblyName throws if that file is missing or is not a managed
            // assembly.
            result.PluginVersion = System.Reflection.AssemblyName.GetAssemblyName(result.InstallationPath).Version.ToString();
            return result;
        }

        /// <summary>
        /// Fields are written in a fixed order after an "InstalledPlugin" tag. Bools append as
        /// "True" or "False", which Boolean.Parse accepts on the way back. A null string appends
        /// nothing, so it comes back as empty. Any '|' or '=' inside a value is treated as a
        /// separator when the line is parsed again.
        /// </summary>
        internal string CreateEncryptedLineToPluginFile()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("InstalledPlugin").Append("|");
            sb.Append("MachineId=").Append(this.MachineId).Append("|");
            sb.Append("LicenseKey=").Append(this.LicenseKey).Append("|");
            sb.Append("UniquePluginGuid=").Append(this.UniquePluginGuid).Append("|");
            sb.Append("Path=").Append(this.InstallationPath).Append("|");
            sb.Append("PluginName=").Append(this.PluginName).Append("|");
            sb.Append("DecryptedModuleId=").Append(this.DecryptedModuleId).Append("|");
            sb.Append("IsWindowsService=").Append(this.IsWindowsService).Append("|");
            sb.Append("AssociatedServiceUniquePluginGuid=").Append(this.ServiceUniquePluginGuid).Append("|");
            sb.Append("AssociatedServiceControllerName=").Append(this.ServiceControllerName).Append("|");
            sb.Append("IsPluginEnabled=").Append(this.IsPluginEnabled).Append("|");
            sb.Append("PluginDescription=").Append(this.PluginDescription).Append("|");
			sb.Append("IsAssociatedWithWindowsService=").Append(this.IsAssociatedWithWindowsService).Append("|");
            sb.Append("HasError=").Append(this.HasError).Append("|");
            sb.Append("ErrorDescription=").Append(this.ErrorDescription).Append("|");
            sb.Append("PluginVersion=").Append(this.PluginVersion);
            return PluginEncryptDecrypt.Encrypt(sb.ToString());
        }

        /// <summary>
        /// The module id is decrypted with EncryptDecrypt, while the stored line uses
        /// PluginEncryptDecrypt. An IUIPlugin supplies its associated service name and id. Any
        /// other plugin is cast to IServicePlugin, so a plugin implementing neither interface gets
        /// null from the cast and throws. A new record starts enabled with no error.
        /// </summary>
        internal static InstalledPluginInformation CastInformationToObject(string machineId,string licenseKey,string pluginPath, Core.Plugin.IPlugin plugin)
        {
			return new InstalledPluginInformation()
			{
				DecryptedModuleId = EncryptDecrypt.Decrypt(plugin.EncryptedModuleId),
				PluginName = plugin.Name,
				InstallationPath = pluginPath,
				LicenseKey = licenseKey,
				MachineId = machineId,
				UniquePluginGuid = plugin.UniquePluginGuid,
				IsWindowsService = plugin is Core.Plugin.IServicePlugin,
				ServiceControllerName = plugin is Core.Plugin.IUIPlugin ? (plugin as Core.Plugin.IUIPlugin).AssociatedWindowsServiceControllerName : (plugin as Core.Plugin.IServicePlugin).ServiceControllerName,
				ServiceUniquePluginGuid = plugin is Core.Plugin.IUIPlugin ? (plugin as Core.Plugin.IUIPlugin).AssociatedWindowsServiceUniquePluginId : (plugin as Core.Plugin.IServicePlugin).UniquePluginGuid,
				IsPluginEnabled = true,
				PluginDescription = plugin.Description,
				IsAssociatedWithWindowsService = plugin is Core.Plugin.IUIPlugin ? (plugin as Core.Plugin.IUIPlugin).IsAssociatedWithWindowsService : false,
				HasError = false,
				ErrorDescription = "",
				PluginVersion = plugin.Version
			};
        }

        /// <summary>
        /// ErrorDescription is set before IsPluginEnabled, so a handler reacting to the enabled
        /// change already sees the new error text. HasError is set last and raises no notification.
        /// </summary>
        public void DisablePlugin(string error)
        {
            this.ErrorDescription = error;
            this.IsPluginEnabled = false;
            this.HasError = true;
        }

        /// <summary>
        /// Returns a match flag rather than an ordering, comparing only the decrypted module ids as
        /// ordinal, case-sensitive strings. Throws if info or its DecryptedModuleId is null.
        /// </summary>
        public bool CompareTo(AvailablePluginInformation info)
        {
            return info.DecryptedModuleId.Equals(this.DecryptedModuleId);
        }

        #endregion

        #region Notify

        /// <summary>
        /// With no subscribers, the event is null and the change is silently dropped.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
