using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DataContractLibrary
{
	/// <summary>
	/// The server configuration, stored in DCS_Config.xml beside the assembly and sent over WCF.
	/// Every change of a setting marks it dirty and raises PropertyChanged.
	/// </summary>
	[DataContract]
	public class ServerConfiguration : INotifyPropertyChanged
	{
		private string _communicationType = "USB", _serverIP = "127.0.0.1";
		private string _importPath = Folder("Import"), _exportPath = Folder("Export"), _clientAutoUpdatePath = Folder("ClientAutoUpdate");
		private string _firmwarePath = Folder("Firmware"), _clientLogFilesPath = Folder("ClientLogFiles");
		private string _logFilePath = Folder("Galsavio Communication Center Logger.txt"), _logLevel = "Error", _logFileSize = "MB_2";
		private string _importParameterToUse = "PARAM1", _exportParameterToUse = "PARAM1";
		private string _runFileProcessBeforePath, _runFileProcessBetweenPath, _runFileProcessAfterPath;
		private string _runFileProcessBeforeArgs, _runFileProcessBetweenArgs, _runFileProcessAfterArgs;
		private string _galsavioLicenseServerProxy, _galsavioLicenseServerProxyUser, _galsavioLicenseServerProxyPassword, _galsavioLicenseServerProxyDomain;
		private int _serverPort = 8221, _runFileProcessBeforeTimeout = 30000, _runFileProcessBetweenTimeout = 30000, _runFileProcessAfterTimeout = 30000;
		private int _deleteClientLogFilesOlderThanDays, _galsavioLicenseServerProxyPort;
		private bool _runFileProcessBefore, _runFileProcessBetween, _runFileProcessAfter, _useParameterForImportFiles, _useParameterForExportFiles;
		private bool _overwriteFiles, _deleteAfterTransfer, _deleteClientLogFilesAfterTransfer, _receiveClientLogFiles, _deleteGlobalUploadedFiles;
		private bool _deleteUniqueUploadedFiles, _ignoreCommunicationErrors, _isShutDown, _isPopupEnabled = true, _checkForUpdatesAtStartup, _isAutoStartEnabled;
		private bool _isDirty;
		private ObservableCollection<RegisteredListener> _before = new ObservableCollection<RegisteredListener>();
		private ObservableCollection<RegisteredListener> _between = new ObservableCollection<RegisteredListener>();
		private ObservableCollection<RegisteredListener> _after = new ObservableCollection<RegisteredListener>();
		private List<DictionaryEntry> _validationErrors;
		private Dictionary<string, string> _errors;

		[DataMember] public string CommunicationType { get { return _communicationType; } set { Set(ref _communicationType, value); } }
		[DataMember] public string ServerIP { get { return _serverIP; } set { Set(ref _serverIP, value); } }
		[DataMember] public int ServerPort { get { return _serverPort; } set { Set(ref _serverPort, value); } }
		[DataMember] public string ImportPath { get { return _importPath; } set { Set(ref _importPath, value); } }
		[DataMember] public string ExportPath { get { return _exportPath; } set { Set(ref _exportPath, value); } }
		[DataMember] public string ClientAutoUpdatePath { get { return _clientAutoUpdatePath; } set { Set(ref _clientAutoUpdatePath, value); } }
		[DataMember] public string FirmwarePath { get { return _firmwarePath; } set { Set(ref _firmwarePath, value); } }
		[DataMember] public string ClientLogFilesPath { get { return _clientLogFilesPath; } set { Set(ref _clientLogFilesPath, value); } }
		[DataMember] public string LogFilePath { get { return _logFilePath; } set { Set(ref _logFilePath, value); } }
		[DataMember] public string LogLevel { get { return _logLevel; } set { Set(ref _logLevel, value); } }
		[DataMember] public string LogFileSize { get { return _logFileSize; } set { Set(ref _logFileSize, value); } }
		[DataMember] public bool UseParameterForImportFiles { get { return _useParameterForImportFiles; } set { Set(ref _useParameterForImportFiles, value); } }
		[DataMember] public bool UseParameterForExportFiles { get { return _useParameterForExportFiles; } set { Set(ref _useParameterForExportFiles, value); } }
		[DataMember] public string ImportParameterToUse { get { return _importParameterToUse; } set { Set(ref _importParameterToUse, value); } }
		[DataMember] public string ExportParameterToUse { get { return _exportParameterToUse; } set { Set(ref _exportParameterToUse, value); } }
		[DataMember] public bool RunFileProcessBefore { get { return _runFileProcessBefore; } set { Set(ref _runFileProcessBefore, value); } }
		[DataMember] public string RunFileProcessBeforePath { get { return _runFileProcessBeforePath; } set { Set(ref _runFileProcessBeforePath, value); } }
		[DataMember] public string RunFileProcessBeforeArgs { get { return _runFileProcessBeforeArgs; } set { Set(ref _runFileProcessBeforeArgs, value); } }
		[DataMember] public int RunFileProcessBeforeTimeout { get { return _runFileProcessBeforeTimeout; } set { Set(ref _runFileProcessBeforeTimeout, value); } }
		[DataMember] public bool RunFileProcessBetween { get { return _runFileProcessBetween; } set { Set(ref _runFileProcessBetween, value); } }
		[DataMember] public string RunFileProcessBetweenPath { get { return _runFileProcessBetweenPath; } set { Set(ref _runFileProcessBetweenPath, value); } }
		[DataMember] public string RunFileProcessBetweenArgs { get { return _runFileProcessBetweenArgs; } set { Set(ref _runFileProcessBetweenArgs, value); } }
		[DataMember] public int RunFileProcessBetweenTimeout { get { return _runFileProcessBetweenTimeout; } set { Set(ref _runFileProcessBetweenTimeout, value); } }
		[DataMember] public bool RunFileProcessAfter { get { return _runFileProcessAfter; } set { Set(ref _runFileProcessAfter, value); } }
		[DataMember] public string RunFileProcessAfterPath { get { return _runFileProcessAfterPath; } set { Set(ref _runFileProcessAfterPath, value); } }
		[DataMember] public string RunFileProcessAfterArgs { get { return _runFileProcessAfterArgs; } set { Set(ref _runFileProcessAfterArgs, value); } }
		[DataMember] public int RunFileProcessAfterTimeout { get { return _runFileProcessAfterTimeout; } set { Set(ref _runFileProcessAfterTimeout, value); } }
		[DataMember] public ObservableCollection<RegisteredListener> RegisteredRunProcessBeforeListeners { get { return _before; } set { Set(ref _before, value); } }
		[DataMember] public ObservableCollection<RegisteredListener> RegisteredRunProcessBetweenListeners { get { return _between; } set { Set(ref _between, value); } }
		[DataMember] public ObservableCollection<RegisteredListener> RegisteredRunProcessAfterListeners { get { return _after; } set { Set(ref _after, value); } }
		[DataMember] public bool OverwriteFiles { get { return _overwriteFiles; } set { Set(ref _overwriteFiles, value); } }
		[DataMember] public bool DeleteAfterTransfer { get { return _deleteAfterTransfer; } set { Set(ref _deleteAfterTransfer, value); } }
		[DataMember] public bool ReceiveClientLogFiles { get { return _receiveClientLogFiles; } set { Set(ref _receiveClientLogFiles, value); } }
		[DataMember] public bool DeleteClientLogFilesAfterTransfer { get { return _deleteClientLogFilesAfterTransfer; } set { Set(ref _deleteClientLogFilesAfterTransfer, value); } }
		[DataMember] public int DeleteClientLogFilesOlderThanDays { get { return _deleteClientLogFilesOlderThanDays; } set { Set(ref _deleteClientLogFilesOlderThanDays, value); } }
		[DataMember] public bool DeleteGlobalUploadedFiles { get { return _deleteGlobalUploadedFiles; } set { Set(ref _deleteGlobalUploadedFiles, value); } }
		[DataMember] public bool DeleteUniqueUploadedFiles { get { return _deleteUniqueUploadedFiles; } set { Set(ref _deleteUniqueUploadedFiles, value); } }
		[DataMember] public bool IgnoreCommunicationErrors { get { return _ignoreCommunicationErrors; } set { Set(ref _ignoreCommunicationErrors, value); } }
		[DataMember] public bool IsShutDown { get { return _isShutDown; } set { Set(ref _isShutDown, value); } }
		[DataMember] public bool IsPopupEnabled { get { return _isPopupEnabled; } set { Set(ref _isPopupEnabled, value); } }
		[DataMember] public bool CheckForUpdatesAtStartup { get { return _checkForUpdatesAtStartup; } set { Set(ref _checkForUpdatesAtStartup, value); } }
		[DataMember] public bool IsAutoStartEnabled { get { return _isAutoStartEnabled; } set { Set(ref _isAutoStartEnabled, value); } }
		[DataMember] public string GalsavioLicenseServerProxy { get { return _galsavioLicenseServerProxy; } set { Set(ref _galsavioLicenseServerProxy, value); } }
		[DataMember] public int GalsavioLicenseServerProxyPort { get { return _galsavioLicenseServerProxyPort; } set { Set(ref _galsavioLicenseServerProxyPort, value); } }
		[DataMember] public string GalsavioLicenseServerProxyUser { get { return _galsavioLicenseServerProxyUser; } set { Set(ref _galsavioLicenseServerProxyUser, value); } }
		[DataMember] public string GalsavioLicenseServerProxyPassword { get { return _galsavioLicenseServerProxyPassword; } set { Set(ref _galsavioLicenseServerProxyPassword, value); } }
		[DataMember] public string GalsavioLicenseServerProxyDomain { get { return _galsavioLicenseServerProxyDomain; } set { Set(ref _galsavioLicenseServerProxyDomain, value); } }

		/// <summary>
		/// Overwrite and append of imported files are the two sides of OverwriteFiles.
		/// </summary>
		[XmlIgnore] public bool OverwriteImportedFiles { get { return OverwriteFiles; } set { OverwriteFiles = value; } }
		[XmlIgnore] public bool AppendImportedFiles { get { return !OverwriteFiles; } set { OverwriteFiles = !value; } }

		/// <summary>
		/// The warnings of the latest correcting validation (see ServerConfigurationManager.ValidateConfig).
		/// </summary>
		[XmlIgnore, DataMember] public List<DictionaryEntry> ValidationErrors { get { return _validationErrors; } set { _validationErrors = value; } }
		[XmlIgnore] public Dictionary<string, string> Errors { get { return _errors ?? (_errors = new Dictionary<string, string>()); } }
		[XmlIgnore] public string Error { get { return string.Join(Environment.NewLine, Errors.Values); } }
		[XmlIgnore] public bool IsDirty { get { return _isDirty; } set { _isDirty = value; OnPropertyChanged(); } }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Writes the configuration to DCS_Config.xml.
		/// </summary>
		public void Save()
		{
			ServerConfigurationManager.ExportSettings(this, Folder("DCS_Config.xml"));
			IsDirty = false;
		}

		/// <summary>
		/// Drops unsaved changes: takes the settings stored in DCS_Config.xml, or the defaults when it is missing.
		/// </summary>
		public void Restore()
		{
			ServerConfigurationManager.CloneConfiguration(ServerConfigurationManager.CreateServerConfiguration(), this);
			IsDirty = false;
		}

		/// <summary>
		/// Takes the settings of another configuration; the communication type too unless updateCommunication is false.
		/// </summary>
		public void Import(ServerConfiguration configuration, bool updateCommunication = true)
		{
			string communicationType = CommunicationType;
			ServerConfigurationManager.CloneConfiguration(configuration, this);
			if (!updateCommunication)
			{
				CommunicationType = communicationType;
			}
		}

		/// <summary>
		/// Creates missing directories and corrects invalid settings, listing each in ValidationErrors.
		/// </summary>
		public void CheckImportExportDirectories()
		{
			ServerConfigurationManager.ValidateConfig(this, true);
		}

		private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return;
			}

			field = value;
			IsDirty = true;
			OnPropertyChanged(propertyName);
		}

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private static string Folder(string name)
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), name);
		}
	}
}
