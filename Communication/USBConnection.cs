/*
 * Runs one complete USB synchronisation session with a handheld terminal over RAPI, driven by
 * callbacks from RAPIWrapper. When a device connects, OnRAPIConnected takes a lock and runs a
 * fixed sequence: read the terminal's helper file, validate the client, run registered
 * before-processes, pull export files into the server import folder, optionally fetch the client
 * log, run between-processes, push pending server files, set the terminal clock, push firmware and
 * application updates, then disconnect. Empty marker files are created and deleted in the
 * terminal's application folder to mark each stage. Per-session state lives in instance fields
 * that OnRAPIDisconnected resets; the terminal folder is a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Galsavio.Communication.Center.Utility;
using DataContractLibrary;
using OpenNETCF.Desktop.Communication;
using Communication.CommunicationHandler;
using DCC_SerialEngine;
using Galsavio.Communication.Center.Core;

namespace Communication
{
    /// <summary>
    /// Serves one USB terminal at a time through RAPI. The constructor registers with EventProxy,
    /// and InitializeConnection registers with RAPIWrapper so that the IRapiInterface callbacks
    /// below start arriving.
    /// </summary>
    internal sealed class USBConnection : IConnection, IDisposable, IServerEvents, IRapiInterface
    {
        /// <summary>
        /// Names of marker files. Each is first created empty in the local staging folder
        /// (_currentDirectory) and then copied into the terminal folder
        /// (_currentDirectoryOnTerminal). The terminal gets this one only at the very end of a
        /// session, and only when no application update was sent.
        /// </summary>
        private const string Dummy_CommunicationComplete = "DummyCommunicationComplete";

        /// <summary>
        /// CreateDummyFileOnDevice creates the started marker before files are received.
        /// UpdateDummyFileOnDevice then moves its modified time forward on every progress event, so
        /// its timestamp follows the running transfer.
        /// </summary>
        private const string Dummy_FileTransferStarted = "DummyFileTransferStarted";
        private const string Dummy_FileTransferComplete = "DummyFileTransferComplete";
        /// <summary>
        /// The firmware markers bracket the copying of firmware files in HandleFirmwareUpdate.
        /// RemoveAllDummyFiles does not delete them.
        /// </summary>
        private const string Dummy_Firmware_Upload_Started = "Dummy_Firmware_Upload_Started";
        private const string Dummy_Firmware_Upload_Completed = "Dummy_Firmware_Upload_Completed";

        /// <summary>
        /// The only marker with content. CreateErrorFileOnDevice writes the error text into it and
        /// copies it to the terminal, overwriting any earlier error file there.
        /// </summary>
        private const string Dummy_ErrorFile = "DummyErrorFile";

        /// <summary>
        /// These markers exist on the terminal only while the registered before-processes or
        /// between-processes run. They are deleted again right after those processes finish.
        /// </summary>
        private const string Dummy_RunProcessBefore = "DummyRunProcessBefore";
        private const string Dummy_RunProcessBetween = "DummyRunProcessBetween";


        /// <summary>
        /// Taken from the RAPIWrapper singleton in InitializeConnection. Every device operation in
        /// this class goes through this object, so InitializeConnection must run before any
        /// callback or transfer method.
        /// </summary>
        private RAPI _remoteAPI;

        /// <summary>
        /// Set by the first step that fails. Every catch block logs only while this flag is still
        /// false, so one failure produces one log entry even as the exception travels up through
        /// several methods. OnRAPIDisconnected clears it.
        /// </summary>
        private bool _errorOccured;
        /// <summary>
        /// When true, OnRAPIDisconnected reports a plain disconnect and skips the validation and
        /// error messages. OnRAPIDisconnected resets it to false.
        /// </summary>
        private bool _isMapToDirectoryError;
        /// <summary>
        /// Becomes true only after USB_ClientValidation accepts the client. Together with _isReset,
        /// it lets OnRAPIDisconnected tell a session that failed before validation apart from an
        /// idle disconnect.
        /// </summary>
        private bool _isValidated;
        /// <summary>
        /// True before any session and again after every reset. OnRAPIConnected clears it at the
        /// start of a session, so "not validated and not reset" means a session started but never
        /// passed validation.
        /// </summary>
        private bool _isReset = true;
        /// <summary>
        /// Set only after every step of OnRAPIConnected has run. It decides whether the
        /// after-transfer processes run, and which disconnect message is shown.
        /// </summary>
        private bool _communicationDone;

        /// <summary>
        /// Terminal folders that receive server files (import) and that are emptied into the server
        /// (export). GetDCCHelperFile fills them, either as fixed subfolders or from explicit lines
        /// in the helper file.
        /// </summary>
        private string _terminalImportPath;
        private string _terminalExportPath;
        /// <summary>
        /// Static, so every USBConnection instance shares the terminal application folder last read
        /// by GetDCCHelperFile. All marker, log, helper and update paths on the device are built
        /// from it.
        /// </summary>
        private static string _currentDirectoryOnTerminal;

        /// <summary>
        /// Path of Fileinfo.dat on the terminal. HandleAndUpdateFileInfoFile prunes this file, and
        /// SendFilesToPDA passes it to the helper after each sent file.
        /// </summary>
        private string _deviceFileInfoPath;
        /// <summary>
        /// Read from the sixth helper-file line; it stays null for shorter helper files. It is used
        /// in the client log file name, for the update lookup, and for activation key requests.
        /// </summary>
        private string _deviceSerialNumber;

        private String _currentVersionOnTerminal;
        private String _currentApplicationNameOnTerminal;

        /// <summary>
        /// Gates OnRAPIBytesTransfered. Each transfer method sets it to true around its copies and
        /// back to false in a finally block, so progress events and marker refreshes happen only
        /// during wanted transfers.
        /// </summary>
        private bool _sendTransferEvents;

        private ServerFileHandler _fileHandler;

        private ServerConfiguration _settings;

        /// <summary>
        /// Cleared by OnRAPIAnswer when a connection attempt begins. If none of the other
        /// disconnect conditions hold, a disconnect while this is false is reported as a connection
        /// error.
        /// </summary>
        private bool _isDisconnected = true;
        private string _clientTemplateVersion;
        private string _clientTemplateName;

        public event ServerEventHandler<object, int> ActiveConnectionsChanged;
        /// <summary>
        /// Private lock object. OnRAPIConnected holds it for the whole session, so overlapping
        /// connect callbacks run one after another.
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// Values of the OUT_ and IN_ parameter lines from the helper file. The matching flags
        /// become true only when the value is non-blank after trimming, and every use below checks
        /// the flag first.
        /// </summary>
        private String _importParameterValue;
        private String _exportParameterValue;
        private bool _hasReceivedImportPamaters;
        private bool _hasReceivedExportParameterValue;

        /// <summary>
        /// Filled from the DeviceVendor, DeviceModel and DeviceFirmwareVersion lines.
        /// _isFirmwareUpdatePossible gates HandleFirmwareUpdate completely.
        /// </summary>
        private bool _isFirmwareUpdatePossible;
        private string _deviceVendor;
        private string _deviceModel;
        private string _deviceFirmwareVersion;

        /// <summary>
        /// SoftwareType from the helper file. The values License and Secure make
        /// HandleTerminalUpdate request activation keys.
        /// </summary>
        private string _deviceSoftwareType;
        /// <summary>
        /// Set once application update files have been sent. When it is set, the session ends
        /// without the communication-complete marker.
        /// </summary>
        private bool _hasAppliedUpdate;

        /// <summary>
        /// Folder of the executing assembly's first module. Marker files, the error file and the
        /// Fileinfo working copies are staged here before they are copied to or from the terminal.
        /// </summary>
        private string _currentDirectory;

        #region -- Constructor --

        /// <summary>
        /// Only the EventProxy registration happens here. RAPIWrapper registration is left to
        /// InitializeConnection, and Dispose undoes both registrations.
        /// </summary>
        internal USBConnection(ServerConfiguration settings, ServerFileHandler handler)
        {
            EventProxy.Instance.RegisterClient<USBConnection>(this);
            this._settings = settings;
            this._fileHandler = handler;
            this._isReset = true;
            this._currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        }

        /// <summary>
        /// OnRAPIConnected reports 1 when a session starts and 0 when it ends. Nothing is raised
        /// when no handler is attached.
        /// </summary>
        private void OnActiveConnectionsChanged(int connections)
        {
            if (ActiveConnectionsChanged != null)
                ActiveConnectionsChanged(this, connections);
        }

        #endregion

        #region -- Initializing and disposing communication --

        /// <summary>
        /// Gets the shared RAPI object, turns off automatic connection where the platform allows
        /// it, and registers for RAPI callbacks. Any failure is logged and rethrown to the caller.
        /// </summary>
        public void InitializeConnection()
        {
            try
            {
                _remoteAPI = RAPIWrapper.Instance.RemoteAPI;

                // ServerInformation knows Windows versions only and throws on Mono's Unix platform.
                if (Environment.OSVersion.Platform != PlatformID.Unix && !ServerInformation.IsWindowsVista)
                {
                    // A failure to change AutoConnect is ignored, so registration with RAPIWrapper
                    // still happens.
                    try
                    {
                        _remoteAPI.ActiveSync.AutoConnect = false;
                    }
                    catch (Exception) { }
                }

                // From this point on, RAPIWrapper can call OnRAPIActive, OnRAPIAnswer,
                // OnRAPIConnected, OnRAPIDisconnected and OnRAPIBytesTransfered on this instance.
                RAPIWrapper.Instance.RegiterClient<USBConnection>(this);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Removes both registrations. It does not disconnect a device that is still attached.
        /// </summary>
        public void Dispose()
        {
            EventProxy.Instance.UnregisterClient<USBConnection>(this);
            RAPIWrapper.Instance.UnRegiterClient<USBConnection>(this);
        }

        public void ShutDown()
        {
            this.Dispose();
        }

        /// <summary>
        /// Called from OnRAPIActive to open the RAPI connection. OnRAPIConnected is then expected
        /// as the next callback.
        /// </summary>
        internal void ConnectToDevice()
        {
            _remoteAPI.Connect(true);
        }

        #endregion

        #region -- File Operations --

        /// <summary>
        /// Replaces placeholder tokens in an argument line. For example,
        /// "$IMPORT_DIR\$IMPORT_PARM\a.txt" with ImportPath "C:\In" and a received import parameter
        /// "42" becomes "C:\In\42\a.txt". If no parameter was received, or its setting is off,
        /// "$IMPORT_PARM" stays in the text unchanged. The directory tokens are always replaced. A
        /// null or empty input returns null.
        /// </summary>
        private string FindParameters(string argumentLine)
        {
            if (string.IsNullOrEmpty(argumentLine))
                return null;

            string ret = argumentLine;

            if (_hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                ret = ret.Replace("$IMPORT_PARM", _importParameterValue);

            if (_hasReceivedExportParameterValue && _settings.UseParameterForExportFiles)
                ret = ret.Replace("$EXPORT_PARM", _exportParameterValue);

            ret = ret.Replace("$IMPORT_DIR", _settings.ImportPath);
            ret = ret.Replace("$EXPORT_DIR", _settings.ExportPath);

            return ret;
        }

        /// <summary>
        /// Deletes a marker only when the device is connected and the file exists. A RAPI failure
        /// is logged but not thrown, so removing a marker never ends a session.
        /// </summary>
        private void DeleteDummyFileOnDevice(string filename)
        {
            if (_remoteAPI.Connected && _remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, filename)))
            {
                try
                {
                    _remoteAPI.DeleteDeviceFile(Path.Combine(_currentDirectoryOnTerminal, filename));
                }
                catch (RAPIException ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Could not delete file - " + filename + " - on device", ex));
                }
            }
        }

        /// <summary>
        /// Clears every stage marker from the terminal folder. Each deletion is independent, so one
        /// failure does not stop the others.
        /// </summary>
        private void RemoveAllDummyFiles()
        {
            DeleteDummyFileOnDevice(Dummy_FileTransferStarted);
            DeleteDummyFileOnDevice(Dummy_FileTransferComplete);
            DeleteDummyFileOnDevice(Dummy_ErrorFile);
            DeleteDummyFileOnDevice(Dummy_CommunicationComplete);
            DeleteDummyFileOnDevice(Dummy_RunProcessBefore);
            DeleteDummyFileOnDevice(Dummy_RunProcessBetween);
        }

        /// <summary>
        /// Does nothing when the marker is already on the device. This is why the second
        /// FileTransferComplete call in OnRAPIConnected copies nothing if the first one succeeded.
        /// The empty local file is created only once and then reused. A RAPI failure sets the error
        /// flag and becomes an ArgumentException. Without a connection, the method silently does
        /// nothing.
        /// </summary>
        private void CreateDummyFileOnDevice(string filename)
        {
            if (_remoteAPI.Connected)
            {
                try
                {
                    if (!_remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, filename)))
                    {
                        if (!File.Exists(Path.Combine(_currentDirectory, filename)))
                            File.Create(Path.Combine(_currentDirectory, filename)).Close();

                        _remoteAPI.CopyFileToDevice(Path.Combine(_currentDirectory, filename), 
                                                    Path.Combine(_currentDirectoryOnTerminal, filename));
                    }
                }
                catch (RAPIException ex)
                {
                    if (!_errorOccured)
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Error: CreateDummyFileOnDevice: " + filename + " Message: " + ex.Message, ex));
                    _errorOccured = true;
                    throw new ArgumentException("Could not create Dummy File on Device");
                }
            }
        }

        /// <summary>
        /// Rewrites the local error file with the given text (append is false) and copies it to the
        /// terminal with overwrite. Any failure, including a local write failure, sets the error
        /// flag and is thrown as an ArgumentException.
        /// </summary>
        private void CreateErrorFileOnDevice(string errorText)
        {
            if (_remoteAPI.Connected)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(_currentDirectory, USBConnection.Dummy_ErrorFile), false))
                    {
                        sw.WriteLine(errorText);
                    }

                    _remoteAPI.CopyFileToDevice(Path.Combine(_currentDirectory, USBConnection.Dummy_ErrorFile), Path.Combine(_currentDirectoryOnTerminal, USBConnection.Dummy_ErrorFile), true);
                }
                catch (Exception ex)
                {
                    if (!_errorOccured)
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _errorOccured = true;
                    throw new ArgumentException("Could not create Error File on Device");
                }
            }
        }


        /// <summary>
        /// Recreates the transfer-started marker if it has disappeared, then sets its modified time
        /// to the current time. OnRAPIBytesTransfered calls this for every progress event, so the
        /// marker's time follows the running transfer.
        /// </summary>
        private void UpdateDummyFileOnDevice()
        {
            if (_remoteAPI.Connected)
            {
                try
                {
                    if (!_remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, USBConnection.Dummy_FileTransferStarted)))
                        CreateDummyFileOnDevice(USBConnection.Dummy_FileTransferStarted);
                    _remoteAPI.SetDeviceFileTime(Path.Combine(_currentDirectoryOnTerminal, USBConnection.Dummy_FileTransferStarted), RAPI.RAPIFileTime.LastModifiedTime, DateTime.Now);
                }
                catch (RAPIException ex)
                {
                    if (!_errorOccured)
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _errorOccured = true;
                    throw new ArgumentException("Could not create Dummy File on Device");
                }
            }
        }

        /// <summary>
        /// Reads the terminal's helper file and fills every per-device field from it. The line
        /// count selects the format: 3 lines give only the application path, version and name; 5
        /// lines add explicit import and export paths; 6 or more lines add the serial number,
        /// followed by key=value lines. Timeout lines that differ from the server settings are
        /// rewritten and saved back to the device.
        /// </summary>
        private void GetDCCHelperFile()
        {
            List<string> lines;
            string importParamOnTerminal;
            string exportParamOnTerminal;
            bool updateFile = false;

            // Progress events stay off while the helper file is read, so reading it raises no
            // BytesTransfered events.
            _sendTransferEvents = false;

            // Values that a helper file may leave out are cleared, so none is kept from the previous device.
            _hasReceivedImportPamaters = false;
            _hasReceivedExportParameterValue = false;
            _importParameterValue = null;
            _exportParameterValue = null;
            _deviceSerialNumber = null;
            _deviceFirmwareVersion = null;
            _deviceSoftwareType = null;

            try
            {
                lines = USBFileOperations_Helper.GetDCCHelperFileLines(_remoteAPI);

                // The first line is a file path on the terminal, and its folder becomes the
                // application folder. For example, "\Program Files\App\App.exe" gives the folder
                // "\Program Files\App" and the import folder "\Program Files\App\Import".
                if (lines.Count == 3)
                {
                    USBConnection._currentDirectoryOnTerminal = Path.GetDirectoryName(lines[0]);
                    this._deviceFileInfoPath = Path.Combine(_currentDirectoryOnTerminal, "Fileinfo.dat");
                    this._terminalImportPath = Path.Combine(_currentDirectoryOnTerminal, "Import");
                    this._terminalExportPath = Path.Combine(_currentDirectoryOnTerminal, "Export");
                    _currentVersionOnTerminal = lines[1];
                    _currentApplicationNameOnTerminal = lines[2];
                }
                else if (lines.Count == 5)
                {
                    // The five-line format names the import and export folders directly and has no
                    // serial number.
                    USBConnection._currentDirectoryOnTerminal = Path.GetDirectoryName(lines[0]);
                    this._deviceFileInfoPath = Path.Combine(_currentDirectoryOnTerminal, "Fileinfo.dat");
                    this._terminalImportPath = lines[1];
                    this._terminalExportPath = lines[2];
                    _currentVersionOnTerminal = lines[3];
                    _currentApplicationNameOnTerminal = lines[4];
                }
                else if (lines.Count >= 6)
                {
                    // With six or more lines, the serial number is the sixth line. Any lines after
                    // it are searched as key=value pairs.
                    USBConnection._currentDirectoryOnTerminal = Path.GetDirectoryName(lines[0]);
                    this._deviceFileInfoPath = Path.Combine(_currentDirectoryOnTerminal, "Fileinfo.dat");
                    this._terminalImportPath = lines[1];
                    this._terminalExportPath = lines[2];
                    _currentVersionOnTerminal = lines[3];
                    _currentApplicationNameOnTerminal = lines[4];
                    _deviceSerialNumber = lines[5];

                    // Finds the first line whose key starts with "OUT_" plus the configured
                    // parameter name, ignoring case. For example, with the name Route,
                    // "out_route=12" gives the value "12". The value is stored untrimmed, but the
                    // flag is set only if its trimmed text is not empty.
                    if (_settings.UseParameterForImportFiles && lines.Count > 6)
                    {
                        importParamOnTerminal = lines.Find(tmp => tmp.Split(new char[] { '=' })[0].StartsWith("OUT_" + _settings.ImportParameterToUse, StringComparison.InvariantCultureIgnoreCase));

                        if (importParamOnTerminal != null)
                        {
                            _hasReceivedImportPamaters = importParamOnTerminal.Split(new char[] { '=' })[1].Trim().Length > 0;
                            _importParameterValue = importParamOnTerminal.Split(new char[] { '=' })[1];
                        }
                    }

                    // Same lookup as for the import parameter, using the "IN_" prefix and the
                    // configured export parameter name.
                    if (_settings.UseParameterForExportFiles && lines.Count > 6)
                    {
                        exportParamOnTerminal = lines.Find(tmp => tmp.Split(new char[] { '=' })[0].StartsWith("IN_" + _settings.ExportParameterToUse, StringComparison.InvariantCultureIgnoreCase));

                        if (exportParamOnTerminal != null)
                        {
                            _hasReceivedExportParameterValue = exportParamOnTerminal.Split(new char[] { '=' })[1].Trim().Length > 0;
                            _exportParameterValue = exportParamOnTerminal.Split(new char[] { '=' })[1];
                        }
                    }

                    #region -- Handle attributes for pdaHelperFile...

                    // For example, if the terminal has "ProcessBeforeTimeout=30" and the server
                    // setting is 60, the line becomes "ProcessBeforeTimeout=60" and the file is
                    // marked for writing back. A value that does not parse as an integer is left
                    // unchanged.
                    string runProcessBeforeTimeout = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("ProcessBeforeTimeout", StringComparison.InvariantCultureIgnoreCase));

                    if (runProcessBeforeTimeout != null)
                    {
                        int processBeforeTimeoutOnTerminal = -1;
                        if (int.TryParse(runProcessBeforeTimeout.Split(new char[] { '=' })[1], out processBeforeTimeoutOnTerminal))
                        {
                            if (processBeforeTimeoutOnTerminal != _settings.RunFileProcessBeforeTimeout)
                            {
                                lines[lines.IndexOf(runProcessBeforeTimeout)] = "ProcessBeforeTimeout=" + _settings.RunFileProcessBeforeTimeout;
                                updateFile = true;
                            }
                        }
                    }

                    // Same comparison for the between-process timeout. A value is rewritten only
                    // when it parses and differs from the server setting.
                    string runProcessBetweenTimeout = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("ProcessBetweenTimeout", StringComparison.InvariantCultureIgnoreCase));

                    if (runProcessBetweenTimeout != null)
                    {
                        int processBetweenTimeoutOnTerminal = -1;
                        if (int.TryParse(runProcessBetweenTimeout.Split(new char[] { '=' })[1], out processBetweenTimeoutOnTerminal))
                        {
                            if (processBetweenTimeoutOnTerminal != _settings.RunFileProcessBetweenTimeout)
                            {
                                lines[lines.IndexOf(runProcessBetweenTimeout)] = "ProcessBetweenTimeout=" + _settings.RunFileProcessBetweenTimeout;
                                updateFile = true;
                            }
                        }
                    }

                    // The template version and name are only logged here and later shown in the
                    // client-version message of OnRAPIConnected.
                    string templateVersion = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("TemplateVersion", StringComparison.InvariantCultureIgnoreCase));

                    if (templateVersion != null)
                    {
                        _clientTemplateVersion = templateVersion.Split(new char[] { '=' })[1];
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Current Template Version: " + _clientTemplateVersion, null));
                    }

                    string templateName = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("TemplateName", StringComparison.InvariantCultureIgnoreCase));

                    if (templateName != null)
                    {
                        _clientTemplateName = templateName.Split(new char[] { '=' })[1];
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Current Template Name: " + _clientTemplateName, null));
                    }

                    #endregion

                    #region -- Read NEW DEVICE_DETAILS

                    // The lookups are nested: the model is read only when a vendor line exists,
                    // and the firmware version only when a model line exists. Vendor and model are
                    // not cleared at the start of this method; OnRAPIDisconnected resets them.
                    string deviceVendorRow = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("DeviceVendor", StringComparison.InvariantCultureIgnoreCase));
                    string deviceModelRow = null;
                    string deviceFirmwareVersionRow = null;
                    if (deviceVendorRow != null)
                    {
                        _deviceVendor = deviceVendorRow.Split(new char[] { '=' })[1];

                        deviceModelRow = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("DeviceModel", StringComparison.InvariantCultureIgnoreCase));

                        if (deviceModelRow != null)
                        {
                            _deviceModel = deviceModelRow.Split(new char[] { '=' })[1];

                            deviceFirmwareVersionRow = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("DeviceFirmwareVersion", StringComparison.InvariantCultureIgnoreCase));

                            if (deviceFirmwareVersionRow != null)
                            {
                                _deviceFirmwareVersion = deviceFirmwareVersionRow.Split(new char[] { '=' })[1];
                            }

                        }
                    }

                    // Evaluated even when vendor or model is null. The result decides whether
                    // HandleFirmwareUpdate does anything at all.
                    _isFirmwareUpdatePossible = FirmwareUpdateHelper.IsDeviceSupported(_deviceVendor, _deviceModel);

                    #endregion

                    #region -- Read SoftwareType

                    // The check applies to the whole line, not to the part after '='. A row
                    // "SoftwareType=" therefore stores an empty string.
                    string softwareTypeRow = lines.Find(x => x.Split(new char[] { '=' })[0].Equals("SoftwareType", StringComparison.InvariantCultureIgnoreCase));

                    if (!String.IsNullOrEmpty(softwareTypeRow))
                    {
                        _deviceSoftwareType = softwareTypeRow.Split(new char[] { '=' })[1];
                    }

                    #endregion

                    // The helper file is written back only when at least one timeout line was
                    // replaced.
                    if (updateFile)
                        USBFileOperations_Helper.UpdateDCCHelperFile(_remoteAPI, lines);

                }
                else
                {
                    // Any other line count, such as 0, 4 or a missing file's result, ends the
                    // session here. The ArgumentException passes through the general catch below,
                    // which sets the error flag and rethrows it.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "", new FileNotFoundException("The DCC Helper file was curropted, please restart client program", "DCC_HelperFile.dll")));
                    throw new ArgumentException("The DCC Helper file was curropted, please restart client program");
                }
            }
            catch (RAPIException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("An error occured while receiving The DCC Helper. Please ensure that the terminal is correct connected");
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
            finally
            {
                // Removes a local DCC_HelperFile.dll from the staging folder, whether reading
                // succeeded or failed.
                if (File.Exists(Path.Combine(_currentDirectory, "DCC_HelperFile.dll")))
                    File.Delete(Path.Combine(_currentDirectory, "DCC_HelperFile.dll"));
            }
        }

        /// <summary>
        /// Sends the server clock to the terminal by starting UpdateHelper.exe with "TIME" and the
        /// time in the fixed pattern dd-MM-yyyy HH:mm:ss. If the helper program is missing, this is
        /// only reported through ServerInfo; any other failure sets the error flag and is rethrown.
        /// </summary>
        private void UpdateTime()
        {
            DateTime serverTime = DateTime.Now;

            try
            {
                // Setting culture to Danish for time update
                CultureInfo ci = new CultureInfo("da-DK", false);
                // The culture affects serverTime.ToString() in the info message. The command
                // argument uses an explicit pattern, so its layout stays fixed. The thread keeps
                // this culture after the method returns.
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;

                if (_remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, "UpdateHelper.exe")))
                {
                    ServerInfo(this, new MessageEventArgs("Sending server system time " + serverTime.ToString()));
                    _remoteAPI.CreateProcess(Path.Combine(_currentDirectoryOnTerminal, "UpdateHelper.exe"), "TIME " + serverTime.ToString("dd-MM-yyyy HH:mm:ss"));
                }
                else
                {
                    ServerInfo(this, new MessageEventArgs("Unable to set SystemTime on client"));
                }
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
        }

        /// <summary>
        /// Prunes the terminal's Fileinfo list first, then asks the helper which server files to
        /// send, passing the export parameter and whether the list existed. Each file is copied
        /// into the terminal import folder with overwrite and given the server's UTC write time.
        /// The server copy is then handled through the file handler, and a record is written for
        /// it. Local working copies of the Fileinfo file are always removed at the end.
        /// </summary>
        private void SendFilesToPDA()
        {
            try
            {
                if (!_remoteAPI.Connected)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "", new ArgumentException("USB Client not connected")));
                    throw new ArgumentException("USB Client not connected");
                }

                // Without a serial number, only a notice is sent; the transfer still continues.
                if (_settings.UseParameterForExportFiles && string.IsNullOrEmpty(_deviceSerialNumber))
                    ServerInfo(this, new MessageEventArgs("USB Client does not implement \"Map Terminal SN Directory.\". Only Global files will be sent to client"));

                // Stays null unless export parameters are enabled and a non-blank value was
                // received. The same value selects the files and handles the server copy after
                // sending.
                string parameterValueInUse = null;
                if (_settings.UseParameterForExportFiles && _hasReceivedExportParameterValue)
                    parameterValueInUse = _exportParameterValue;

                List<ServerFileInfo> nextSentFiles = USBFileOperations_Helper.HandleWhichFileToSend(_fileHandler,
                                                                                                    parameterValueInUse,
                                                                                                    HandleAndUpdateFileInfoFile());

                if (nextSentFiles.Count >= 1)
                {
                    foreach (var serverFileInfo in nextSentFiles)
                    {
                        // Enabled just before the copy so that its progress events are forwarded
                        // and refresh the started marker.
                        _sendTransferEvents = true;
                        //Sending files to client
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Sending file to Client: ", null));
                        TransferStarted(this, new TransferEventArgs(serverFileInfo.FileInfo.Name, false, serverFileInfo.FileInfo.Length, "Sending file to Client: "));
                        _remoteAPI.CopyFileToDevice(serverFileInfo.FileInfo.FullName, Path.Combine(_terminalImportPath, serverFileInfo.FileInfo.Name), true);
                        // The device copy gets the server file's UTC last-write time.
                        _remoteAPI.SetDeviceFileTime(Path.Combine(_terminalImportPath, serverFileInfo.FileInfo.Name), RAPI.RAPIFileTime.LastModifiedTime, serverFileInfo.FileInfo.LastWriteTimeUtc);
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "File Transfer completed", null));
                        TransferCompleted(this, new TransferEventArgs(serverFileInfo.FileInfo.Name, false, serverFileInfo.FileInfo.Length, "File Transfer completed"));

                        // A failure to handle the uploaded server file is only reported, so the
                        // remaining files are still sent.
                        try
                        {
                            _fileHandler.HandleDeleteUploadedFile(parameterValueInUse, serverFileInfo.FileInfo.FullName);
                        }
                        catch (Exception ex)
                        {
                            ServerInfo(this, new MessageEventArgs(ex.Message));
                        }

                        // Disabled again before the Fileinfo record is written, so that copy
                        // raises no progress events.
                        _sendTransferEvents = false;

                        USBFileOperations_Helper.HandleWriteFileInfoAndSendToClient(_remoteAPI, serverFileInfo, _deviceFileInfoPath);
                    }
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Client has all Server files, no files to send to client", null));
                    ServerInfo(this, new MessageEventArgs("Client has all Server files, no files to send to client"));
                }
            }
            catch (RAPIException ex)
            {
                // RAPI failures become an ArgumentException saying the client disconnected. Other
                // exceptions are rethrown after the error flag is set.
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("Error while sending file to client. Client disconnected");
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw ex;
            }
            finally
            {
                // Cleanup failures are logged and flagged but never thrown. An exception already
                // leaving the try block therefore still reaches the caller.
                _sendTransferEvents = false;

                try
                {
                    if (File.Exists(Path.Combine(_currentDirectory, "DeviceFileInfo.dat")))
                        File.Delete(Path.Combine(_currentDirectory, "DeviceFileInfo.dat"));
                    if (File.Exists(Path.Combine(_currentDirectory, "DeviceFileInfoUpdate.dat")))
                        File.Delete(Path.Combine(_currentDirectory, "DeviceFileInfoUpdate.dat"));
                }
                catch (IOException ex)
                {
                    if (!_errorOccured)
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _errorOccured = true;
                }
                catch (Exception ex)
                {
                    if (!_errorOccured)
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    _errorOccured = true;
                }
            }
        }

        /// <summary>
        /// Copies the terminal's Fileinfo.dat into TmpDeviceFileInfo.dat in the staging folder. It
        /// keeps only the lines whose first '|' field names a file still present in the terminal
        /// import folder, writes them to DeviceFileInfo.dat, and copies that file back over the
        /// original. For example, "a.txt|..." survives only if Import\a.txt still exists on the
        /// device. It returns false, changing nothing, when the terminal has no Fileinfo.dat.
        /// </summary>
        private bool HandleAndUpdateFileInfoFile()
        {
            try
            {
                _sendTransferEvents = false;

                if (_remoteAPI.DeviceFileExists(_deviceFileInfoPath))
                {
                    _remoteAPI.CopyFileFromDevice(Path.Combine(_currentDirectory, "TmpDeviceFileInfo.dat"), _deviceFileInfoPath, true);

                    // Every line costs one device existence check. DeviceFileInfo.dat is left in
                    // the staging folder and deleted by the finally block of SendFilesToPDA.
                    using (StreamReader sr = new StreamReader(Path.Combine(_currentDirectory, "TmpDeviceFileInfo.dat")))
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(_currentDirectory, "DeviceFileInfo.dat")))
                        {
                            string line = "";
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (_remoteAPI.DeviceFileExists(Path.Combine(_terminalImportPath, line.Split(new char[] { '|' })[0])))
                                    sw.WriteLine(line);
                            }
                        }
                    }

                    File.Delete(Path.Combine(_currentDirectory, "TmpDeviceFileInfo.dat"));
                    _remoteAPI.CopyFileToDevice(Path.Combine(_currentDirectory, "DeviceFileInfo.dat"), _deviceFileInfoPath, true);

                    return true;
                }

                return false;
            }
            catch (IOException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
        }

        /// <summary>
        /// Copies the terminal's Logger.log into ClientLogFilesPath under the name ClientLog_, then
        /// the serial number, then the time as ddMMyyyyHHmmss, with the extension .Log. If no
        /// serial number was read, the name simply has two underscores in a row. The terminal log
        /// is deleted only when the setting asks for it, and a failed delete is only logged. A
        /// missing log is reported; a missing connection is thrown as an error.
        /// </summary>
        private void ReceiveClientLogFile()
        {
            try
            {
                _sendTransferEvents = true;

                if (_remoteAPI.Connected)
                {
                    if (_remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, "Logger.log")))
                    {
                        // Receiving files from client
                        long logFileSize = _remoteAPI.GetDeviceFileSize(Path.Combine(_currentDirectoryOnTerminal, "Logger.log"));

                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Receiving file from Client: ", null));
                        TransferStarted(this, new TransferEventArgs("Logger.log", true, logFileSize, "Receiving file from Client: "));
                        String fileName = "ClientLog_" + _deviceSerialNumber + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".Log";
                        // The serial number comes from the device. A value such as "..\x" would
                        // resolve the name outside the log folder, so such a name is rejected
                        // before copying.
                        if (!IsPathInsideFolder(_settings.ClientLogFilesPath, Path.Combine(_settings.ClientLogFilesPath, fileName)))
                            throw new ArgumentException("The client log file name leaves the client log folder: " + fileName);

                        // This copy call has no overwrite flag. The timestamp in the name normally
                        // keeps names apart.
                        _remoteAPI.CopyFileFromDevice(Path.Combine(_settings.ClientLogFilesPath, fileName), Path.Combine(_currentDirectoryOnTerminal, "Logger.log"));
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "File Transfer completed", null));
                        TransferCompleted(this, new TransferEventArgs("Logger.log", true, logFileSize, "File Transfer completed"));
                        
                        if (_settings.DeleteClientLogFilesAfterTransfer)
                        {
                            try
                            {
                                _remoteAPI.DeleteDeviceFile(Path.Combine(_currentDirectoryOnTerminal, "Logger.log"));
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Could not delete the client logfile.", ex));
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Client has no log file to send to Server", null));
                        ServerInfo(this, new MessageEventArgs("Client has no log file to send to Server"));
                    }
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "USB Client not connected", null));
                    throw new ArgumentException("USB Client not connected");
                }
            }
            catch (RAPIException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("Error while receiving file from client. Client disconnected");
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
            finally
            {
                _sendTransferEvents = false;
            }
        }

        /// <summary>
        /// Lists the terminal export folder and skips directories. Each file is copied into the
        /// import folder, or into a subfolder named by the import parameter, under a name chosen by
        /// the file handler. HandleNewFileReceived is then called with the original and the new
        /// name. Deleting on the terminal happens only after every file has been copied, so a
        /// failure partway through leaves all terminal files in place.
        /// </summary>
        private void ReceiveFilesFromPDA()
        {
            try
            {
                if (_remoteAPI.Connected)
                {
                    _sendTransferEvents = true;

                    List<FileInformation> ExportFiles = new List<FileInformation>();

                    foreach (FileInformation fileInfo in _remoteAPI.EnumFiles(Path.Combine(_terminalExportPath, "*")))
                    {
                        // Compares the RAPI attribute bits against the .NET Directory flag to keep
                        // plain files only.
                        if ((fileInfo.FileAttributes & (int)FileAttributes.Directory) == 0)
                        {
                            ExportFiles.Add(fileInfo);
                        }
                    }

                    string newFileName = null;
                    string finalPathToUse = _settings.ImportPath;

                    // For example, ImportPath "C:\In" with parameter "R7" gives "C:\In\R7". A
                    // parameter "..\Other" resolves to "C:\Other", and a rooted value such as
                    // "D:\x" replaces the base entirely; both are rejected by the check below.
                    if (_hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                    {
                        finalPathToUse = Path.Combine(_settings.ImportPath, _importParameterValue);

                        if (!IsPathInsideFolder(_settings.ImportPath, finalPathToUse))
                            throw new ArgumentException("The import parameter received from client does not denote a folder inside the import path");
                    }

                    if (ExportFiles != null && ExportFiles.Count > 0)
                    {
                        foreach (FileInformation fileInfo in ExportFiles)
                        {
                            // Receiving files from client
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Receiving file from Client: ", null));
                            TransferStarted(this, new TransferEventArgs(fileInfo.FileName, true, fileInfo.FileSize, "Receiving file from Client: "));
                            // The handler chooses the target name inside the final folder. The
                            // copy below then writes with overwrite to that name.
                            newFileName = _fileHandler.FindAvailableFilename(finalPathToUse, fileInfo.FileName);
                            _remoteAPI.CopyFileFromDevice(Path.Combine(finalPathToUse, newFileName), Path.Combine(_terminalExportPath, fileInfo.FileName), true);
                            
                            if (_hasReceivedImportPamaters && _settings.UseParameterForImportFiles)
                                _fileHandler.HandleNewFileReceived(null, finalPathToUse, fileInfo.FileName, newFileName, !_settings.OverwriteFiles);
                            else
                                _fileHandler.HandleNewFileReceived(null, _settings.ImportPath, fileInfo.FileName, newFileName, !_settings.OverwriteFiles);
                            
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "File Transfer completed", null));
                            TransferCompleted(this, new TransferEventArgs(fileInfo.FileName, true, fileInfo.FileSize, "File Transfer completed"));
                        }
                        // Runs only after the loop has finished, so files are removed from the
                        // terminal only once all of them reached the server.
                        if (_settings.DeleteAfterTransfer)
                        {
                            foreach (FileInformation fileInfo in ExportFiles)
                            {
                                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Deleting file on client after transfer: " + fileInfo.FileName, null));
                                _remoteAPI.DeleteDeviceFile(Path.Combine(_terminalExportPath, fileInfo.FileName));
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Client has no files to send to Server", null));
                        ServerInfo(this, new MessageEventArgs("Client has no files to send to Server"));
                    }
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "USB Client not connected", null));
                    throw new ArgumentException("USB Client not connected");
                }
            }
            catch (RAPIException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("Error while receiving file from client. Client disconnected");
            }
            catch (ArgumentException exa)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exa.Message, exa));
                _errorOccured = true;
                throw;
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw;
            }
            finally
            {
                _sendTransferEvents = false;
            }
        }


        /// <summary>
        /// Resolves both paths to full form, trims trailing separators, adds exactly one separator,
        /// and compares the prefixes ignoring case. For example, base "C:\In" and path "C:\In\A"
        /// become "C:\In\" and "C:\In\A\", which is inside. "C:\Inbox" becomes "C:\Inbox\", which
        /// is not. A path equal to the base counts as inside, and a null or empty argument stands
        /// for the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string pathFull = Path.GetFullPath(string.IsNullOrEmpty(path) ? Directory.GetCurrentDirectory() : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return pathFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns at once unless GetDCCHelperFile found a supported vendor and model. Otherwise it
        /// finds the newest firmware folder for that device and compares it with the device's
        /// firmware version. Only when the firmware is newer does it replace the terminal's
        /// Firmware folder with the files of that server folder, bracketed by the upload-started
        /// and upload-completed markers.
        /// </summary>
        private void HandleFirmwareUpdate()
        {
            if (!_isFirmwareUpdatePossible)
                return;

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Checking for new device firmware - " + _deviceVendor + " " + _deviceModel + " " + _deviceFirmwareVersion, null));
            ServerInfo(this, new MessageEventArgs("Checking for new device firmware - " + _deviceVendor + " " + _deviceModel + " " + _deviceFirmwareVersion));

            // Progress events stay on during firmware copies, so each chunk also refreshes the
            // transfer-started marker.
            _sendTransferEvents = true;
            try
            {
                string newestFirmwareUpdatePath = FirmwareUpdateHelper.GetNewestFirmwareUpdatePath(_settings.FirmwarePath, _deviceVendor, _deviceModel);
                if (newestFirmwareUpdatePath != null)
                {
                    DirectoryInfo dir = new DirectoryInfo(newestFirmwareUpdatePath);
                    ServerInfo(this, new MessageEventArgs("Newest firmware version on server is " + dir.Name));
                }

                if (newestFirmwareUpdatePath != null && FirmwareUpdateHelper.IsFirmwareUpdateAvailable(newestFirmwareUpdatePath, _deviceFirmwareVersion))
                {
                    string firmwareUpdateDir = Path.Combine(_currentDirectoryOnTerminal, "Firmware");

                    // Any existing Firmware folder is removed together with its contents and then
                    // recreated, so the terminal holds only the files of this upload.
                    if (_remoteAPI.DeviceFileExists(firmwareUpdateDir))
                        _remoteAPI.RemoveDeviceDirectory(firmwareUpdateDir, true);
                    _remoteAPI.CreateDeviceDirectory(firmwareUpdateDir);

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Sending firmware files to client", null));
                    ServerInfo(this, new MessageEventArgs("Sending firmware files to client"));

                    CreateDummyFileOnDevice(Dummy_Firmware_Upload_Started);

                    // Only the top level of the firmware folder is sent; subfolders are not
                    // searched.
                    foreach (string firmwareFile in Directory.GetFiles(newestFirmwareUpdatePath))
                    {
                        FileInfo fileinfo = new FileInfo(firmwareFile);
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Sending firmware file to client: ", null));
                        TransferStarted(this, new TransferEventArgs(fileinfo.Name, false, fileinfo.Length, "Sending firmware file to client: "));
                        _remoteAPI.CopyFileToDevice(firmwareFile, Path.Combine(firmwareUpdateDir, Path.GetFileName(firmwareFile)), true);
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "File Transfer completed", null));
                        TransferCompleted(this, new TransferEventArgs(fileinfo.Name, false, fileinfo.Length, "File Transfer completed"));
                    }

                    CreateDummyFileOnDevice(Dummy_Firmware_Upload_Completed);
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "No firmware update available, Client already updated", null));
                    ServerInfo(this, new MessageEventArgs("No firmware update available, Client already updated"));
                }
            }
            catch (RAPIException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("Error while sending file to client. Client disconnected");
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw ex;
            }
            finally
            {
                _sendTransferEvents = false;
            }
        }

        /// <summary>
        /// Looks up the newest application update for the terminal's application name and serial
        /// number. If a newer one is available, it recreates the terminal's AutoUpdate folder, adds
        /// an activation key file for License or Secure clients, copies every file of the update
        /// folder, and then starts UpdateHelper.exe with REBOOT. Progress events stay off
        /// throughout, so these copies raise no BytesTransfered events.
        /// </summary>
        private void HandleTerminalUpdate()
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Checking client software version - Current client version is " + _currentVersionOnTerminal, null));
            ServerInfo(this, new MessageEventArgs("Checking client software version - Current client version is " + _currentVersionOnTerminal));

            _sendTransferEvents = false;
            try
            {
                string newestAutoUpdatePath = AutoUpdateHelper.GetNewestTerminalUpdatePath(_settings.ClientAutoUpdatePath, _currentApplicationNameOnTerminal, _deviceSerialNumber);

                if (newestAutoUpdatePath != null)
                {
                    DirectoryInfo dir = new DirectoryInfo(newestAutoUpdatePath);
                    ServerInfo(this, new MessageEventArgs("Newest software version on server is " + dir.Name));
                }


                // The comparison ignores case. A null software type compares as unequal, so isCCIT
                // is then false.
                bool isCCIT = String.Compare(_deviceSoftwareType, ClientSoftwareType.License.ToString(), true) == 0;

                if (AutoUpdateHelper.IsTerminalUpdateAvailable(_settings.ClientAutoUpdatePath, _currentApplicationNameOnTerminal, _currentVersionOnTerminal, _deviceSerialNumber, isCCIT))
                {
                    string autoUpdateDir = Path.Combine(_currentDirectoryOnTerminal, "AutoUpdate");

                    if (_remoteAPI.DeviceFileExists(autoUpdateDir))
                        _remoteAPI.RemoveDeviceDirectory(autoUpdateDir, true);
                    _remoteAPI.CreateDeviceDirectory(autoUpdateDir);

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Sending update files to client", null));
                    ServerInfo(this, new MessageEventArgs("Sending update files to client"));

                    // The key file is written into the server update folder, so the copy loop
                    // below sends it together with the other update files.
                    if (_deviceSoftwareType != null)
                    {
                        if (_deviceSoftwareType.ToLower() == ClientSoftwareType.License.ToString().ToLower() ||
                            _deviceSoftwareType.ToLower() == ClientSoftwareType.Secure.ToString().ToLower())
                        {
                            var licenses = DCAFileHandler.RequestDCIActivationKeys(_deviceSerialNumber, _settings);
                            var actvationKeyFile = DCAFileHandler.CreateActivationKeyFile(licenses, _deviceSerialNumber);
                            DCAFileHandler.CopyActivationKeyFileToUpdateFolder(actvationKeyFile, newestAutoUpdatePath);
                            DCAFileHandler.DeleteActivationKeyFile(actvationKeyFile);
                        }
                    }

                    foreach (string autoUpdateFile in Directory.GetFiles(newestAutoUpdatePath))
                    {
                        FileInfo autoUpdatefileInfo = new FileInfo(autoUpdateFile);
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Sending file to Client: ", null));
                        TransferStarted(this, new TransferEventArgs(autoUpdatefileInfo.Name, false, autoUpdatefileInfo.Length, "Sending file to Client: "));
                        _remoteAPI.CopyFileToDevice(autoUpdateFile, Path.Combine(autoUpdateDir, Path.GetFileName(autoUpdateFile)), true);
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "File Transfer completed", null));
                        TransferCompleted(this, new TransferEventArgs(autoUpdatefileInfo.Name, false, autoUpdatefileInfo.Length, "File Transfer completed"));

                        // Files ending in .dca are deleted from the server update folder once they
                        // have been sent, so they are not sent to a later device. This check is
                        // case-sensitive.
                        if (autoUpdatefileInfo.Name.EndsWith(".dca"))
                            autoUpdatefileInfo.Delete();
                    }

                    // Set even when UpdateHelper.exe is missing on the terminal. The
                    // communication-complete marker is then still left out.
                    _hasAppliedUpdate = true;

                    if (_remoteAPI.DeviceFileExists(Path.Combine(_currentDirectoryOnTerminal, "UpdateHelper.exe")))
                    {
                        ServerInfo(this, new MessageEventArgs("Update files sent complete to client, client update will begin now"));
                        _remoteAPI.CreateProcess(Path.Combine(_currentDirectoryOnTerminal, "UpdateHelper.exe"), "REBOOT");
                    }
                    else
                    {
                        ServerInfo(this, new MessageEventArgs("Unable to start update program on client"));
                    }
                }
                else
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "No update available, Client already updated", null));
                    ServerInfo(this, new MessageEventArgs("No update available, Client already updated"));
                }
            }
            catch (RAPIException ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw new ArgumentException("Error while sending file to client. Client disconnected");
            }
            catch (Exception ex)
            {
                if (!_errorOccured)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                _errorOccured = true;
                throw ex;
            }
            finally
            {
                _sendTransferEvents = false;
            }
        }

        #endregion

        #region IServerEvents Interface Members

        /// <summary>
        /// Except ActiveConnectionsChanged, these events are raised directly without a null check.
        /// Each event used in a session therefore needs a subscriber before the device connects.
        /// </summary>
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnected;
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnecting;
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalDisconnected;
        public event ServerEventHandler<object, ConnectionEventArgs> TerminalConnectionError;
        public event ServerEventHandler<object, string> ServerError;
        public event ServerEventHandler<object, TransferEventArgs> TransferStarted;
        public event ServerEventHandler<object, TransferEventArgs> TransferCompleted;
        public event ServerEventHandler<object, BytesTransferedEventArgs> BytesTransfered;
        public event ServerEventHandler<object, MessageEventArgs> ServerInfo;
        public event ServerEventHandler<object, ProcessEventArgs> ProcessInfo;

        #endregion

        #region IRapiInterface Members

        /// <summary>
        /// Runs the whole session under the lock in a fixed order. Files are received before the
        /// between-processes and sent after them, and the clock and updates come after all file
        /// transfers. Any failure jumps to the catch blocks. The finally block always reports the
        /// disconnect, resets the state and sets the connection count to 0, and it runs the
        /// after-processes only if every step completed.
        /// </summary>
        public void OnRAPIConnected()
        {
            lock (this._lockObj)
            {
                bool shouldRunAfterTransferProcesses = false;

                try
                {
                    OnActiveConnectionsChanged(1);
                    _isReset = false;

                    // Waits half a second before the first read from the device.
                    Thread.Sleep(500);
                    GetDCCHelperFile();

                    // *************** Validate Client
                    try
                    {
                        // A rejected client gets the error file on the terminal, and the exception
                        // is rethrown. Because the error flag is already set, the outer catch does
                        // not log it again. OnRAPIDisconnected then reports a validation error,
                        // since _isValidated is false and _isReset is false.
                        USB_ClientValidation.ValidateClient(_remoteAPI);
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        _errorOccured = true;
                        CreateErrorFileOnDevice("Server could not validate Client. Please check your Client license");
                        throw ex;
                    }
                    _isValidated = true;

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "USB Client connected - Serial: " + _deviceSerialNumber, null));
                    TerminalConnected(this, new ConnectionEventArgs(true, "USB Client connected", DateTime.Now));

                    if (_hasReceivedExportParameterValue)
                        ServerInfo(this, new MessageEventArgs("Export parameter received from client. Value = " + _exportParameterValue));

                    if (_hasReceivedImportPamaters)
                        ServerInfo(this, new MessageEventArgs("Import parameter received from client. Value = " + _importParameterValue));

                    if (_currentVersionOnTerminal != null)
                    {
                        if (!String.IsNullOrEmpty(_clientTemplateVersion))
                        {
                            string templateName = "";
                            if (!String.IsNullOrEmpty(_clientTemplateName))
                                templateName = " - Template Name: " + _clientTemplateName;

                            ServerInfo(this, new MessageEventArgs("Client version is: " + _currentVersionOnTerminal + " - Template Version: " + _clientTemplateVersion + templateName));
                        }
                        else
                            ServerInfo(this, new MessageEventArgs("Client version is: " + _currentVersionOnTerminal));
                    }


                    // The before-processes run while their marker is on the terminal, and the
                    // marker is removed afterwards. If they fail, the marker is left in place.
                    if (_settings.RegisteredRunProcessBeforeListeners.Count > 0)
                    {
                        CreateDummyFileOnDevice(Dummy_RunProcessBefore);

                        _fileHandler.HandleRunProcessBefore(true, _importParameterValue, _exportParameterValue);

                        DeleteDummyFileOnDevice(Dummy_RunProcessBefore);
                    }


                    // Created before any file moves, so that OnRAPIBytesTransfered has a marker to
                    // refresh.
                    CreateDummyFileOnDevice(Dummy_FileTransferStarted);

                    ReceiveFilesFromPDA();

                    if (_settings.ReceiveClientLogFiles)
                        ReceiveClientLogFile();

                    if (_settings.RegisteredRunProcessBetweenListeners.Count > 0)
                    {
                        CreateDummyFileOnDevice(Dummy_RunProcessBetween);

                        _fileHandler.HandleRunProcessBetweenImportAndExport(true, _importParameterValue, _exportParameterValue);

                        DeleteDummyFileOnDevice(Dummy_RunProcessBetween);
                    }

                    SendFilesToPDA();

                    // Called twice, before and after the clock update. Since
                    // CreateDummyFileOnDevice skips existing files, the second call copies only if
                    // the first marker is gone.
                    CreateDummyFileOnDevice(Dummy_FileTransferComplete);

                    UpdateTime();

                    CreateDummyFileOnDevice(Dummy_FileTransferComplete);

                    HandleFirmwareUpdate();

                    HandleTerminalUpdate();

                    // Set before the final marker and the disconnect. If either of those fails,
                    // the after-processes still run, but OnRAPIDisconnected shows the error
                    // message, because the error flag is checked before this one.
                    _communicationDone = true;

                    if (!_hasAppliedUpdate)
                        CreateDummyFileOnDevice(Dummy_CommunicationComplete);

                    _remoteAPI.Disconnect();
                }
                catch (System.InvalidOperationException ex)
                {
                    if (!_errorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        CreateErrorFileOnDevice(ex.Message);
                        _errorOccured = true;
                    }
                }
                catch (Exception ex)
                {
                    if (!_errorOccured)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        _errorOccured = true;
                    }
                }
                finally
                {
                    // Must be read before OnRAPIDisconnected clears _communicationDone. Otherwise
                    // the after-processes could never run.
                    shouldRunAfterTransferProcesses = _communicationDone;
                    OnRAPIDisconnected();
                    OnActiveConnectionsChanged(0);

                    // The after-processes run after the disconnect report. They use the parameter
                    // values from this session, because OnRAPIDisconnected does not clear those
                    // values.
                    if (shouldRunAfterTransferProcesses)
                        _fileHandler.HandleRunProcessAfter(true, _importParameterValue, _exportParameterValue);
                }
            }            
        }


        /// <summary>
        /// RAPI reports an active device, so the connection is opened. OnRAPIConnected is expected
        /// to follow.
        /// </summary>
        public void OnRAPIActive()
        {
            ConnectToDevice();
        }

        /// <summary>
        /// Marks the start of a connection attempt. A later disconnect without any other state is
        /// therefore reported as a connection error.
        /// </summary>
        public void OnRAPIAnswer()
        {
            this._isDisconnected = false;
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Connecting USB Client", null));
            TerminalConnecting(this, new ConnectionEventArgs(false, "Connecting USB Client", DateTime.Now));
        }

        /// <summary>
        /// Chooses one disconnect message in priority order: mapping error, validation failure,
        /// communication error, normal completion, and then an unexpected drop. After that it
        /// resets the session flags and device details. A second call right after a reset finds
        /// every condition false and raises no event. Serial number, parameters, firmware version
        /// and software type are not reset here; GetDCCHelperFile clears them at the next session.
        /// </summary>
        public void OnRAPIDisconnected()
        {
            if (_isMapToDirectoryError)
                TerminalDisconnected(this, new ConnectionEventArgs(false, "USB Client disconnected", DateTime.Now));
            else if (!this._isValidated && !this._isReset)
            {
                ServerInfo(this, new MessageEventArgs("An error occured while validating client, disconnecting client"));
                TerminalDisconnected(this, new ConnectionEventArgs(false, "USB Client validation error, Please make sure that the client is activated. Client disconnected", DateTime.Now));
            }
            else if (_errorOccured)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "USB Client disconnected", null));
                ServerInfo(this, new MessageEventArgs("Error while communicating with Client - Disconnecting client\n       Please refer to log for more information"));
                TerminalDisconnected(this, new ConnectionEventArgs(false, "USB Client disconnected", DateTime.Now));
            }
            else if (_communicationDone)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Client finished communicating with server", null));
                ServerInfo(this, new MessageEventArgs("Client finished communicating with server"));
                TerminalDisconnected(this, new ConnectionEventArgs(false, "USB Client disconnected", DateTime.Now));
            }
            else if (!this._isDisconnected)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "USB Client disconnected", null));
                TerminalConnectionError(this, new ConnectionEventArgs(false, "USB Client disconnected", DateTime.Now));
            }

            // _isReset becomes true again, so a later disconnect without a session is not mistaken
            // for a validation failure.
            this._isDisconnected = true;
            _isValidated = false;
            _errorOccured = false;
            _communicationDone = false;
            _isReset = true;
            _isMapToDirectoryError = false;

            this._isFirmwareUpdatePossible = false;
            this._deviceModel = null;
            this._deviceVendor = null;
            this._hasAppliedUpdate = false;

            this._clientTemplateVersion = null;
            this._clientTemplateName = null;
        }

        /// <summary>
        /// Forwards RAPI progress only while a transfer method has enabled it. Each forwarded event
        /// also refreshes the transfer-started marker on the terminal, which is itself a RAPI call
        /// made in the middle of the transfer.
        /// </summary>
        public void OnRAPIBytesTransfered(object sender, OpenNETCF.Desktop.Communication.BytesTransferedEventArgs e)
        {
            if (_sendTransferEvents)
            {
                BytesTransfered(this, new BytesTransferedEventArgs(e.RemoteFile, e.BytesTransfered, e.FileSize));
                UpdateDummyFileOnDevice();
            }
        }

        #endregion
    }
}
