/*
 * Runs the BelmeVik Windows service: it owns one connection handler that talks to terminals over
 * WIFI, hosts two WCF services, and keeps timers for the trial period, client clean-up and
 * enterprise license checks. Configuration, shutdown, trial-restart and license changes arrive
 * through static events on Service, which the constructor subscribes to. Those handlers and
 * OnStart funnel into SetCommunication, which creates or reactivates the connection, while
 * InitializeServerShutDown only switches it to the Shutdown type. Connection events are turned
 * into text and passed to Service's static notification methods. A force-update listener
 * downloads, unpacks and applies updates, and OnStop detaches the events and stops each part it
 * started.
 */
using AutoUpdateDLL;
using AutoUpdateDLL.com.galsavio.www;
using DataContractLibrary;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

namespace BelmeVik
{
    /// <summary>
    /// Also lists IDisposable, although ServiceBase already implements it. The explicit
    /// IDisposable.Dispose below therefore replaces the inherited one for calls made through an
    /// IDisposable reference.
    /// </summary>
    public class ComCenterService : ServiceBase, IDisposable
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created only when the activation info is a trial, so code that touches it on other paths
        /// can meet a null field.
        /// </summary>
        private System.Timers.Timer _trialTimer;
        /// <summary>
        /// Threading timers, unlike _trialTimer, run their callback on a thread-pool thread with no
        /// synchronizing object, so the callbacks can run alongside the event handlers.
        /// </summary>
        private Timer _clientCleanupTimer;
        private Timer _licenseCheckTimer;
        /// <summary>
        /// Deadline of the one-hour trial window. It is set in the constructor and again on each
        /// trial-restart request.
        /// </summary>
        private DateTime _trialExpired;
        /// <summary>
        /// Time seen on the previous trial tick. A later tick that finds this value ahead of the
        /// current clock treats the clock as moved back.
        /// </summary>
        private DateTime _previousDateTime;
        /// <summary>
        /// Null whenever no connection exists. Every teardown calls Shutdown and DesubscribeEvents
        /// before it clears this field, so handlers are removed from the same instance they were
        /// added to.
        /// </summary>
        private Communication.ConnectionHandler _connection;
        private Galsavio.Communication.Center.SerialEngine.UserActivationInfo _userInfo;
        private ServiceHost _serviceHost;
        private Service _service;
        private ServiceHost _pluginServiceHost;
        private PluginService _pluginService;
        /// <summary>
        /// Shared configuration object. Handlers import into it, save it and read IP, port and
        /// communication type from it, while the connection works on its own clone.
        /// </summary>
        private ServerConfiguration _serverConfig;
        private Galsavio.Communication.Center.Core.Process.RunFileProcess _runFileProcessListener;
        private AutoDetectionServer _autoDetectionServer;
        private ForceUpdateUtility _forceUpdateUtility;

        /// <summary>
        /// Seven spaces, used as an indent in front of transfer, reply and process lines sent to
        /// clients.
        /// </summary>
        private string Space = "       ";
        /// <summary>
        /// Lets the first clean-up tick after start run the serial number clean-up whatever the
        /// hour.
        /// </summary>
        private bool _firstStart = true;
        /// <summary>
        /// While true, the next license tick only refreshes the client limit and skips the
        /// disabled-state check. It stays true after a failed attempt, so the next tick tries
        /// again.
        /// </summary>
        private bool _forceClientUpdateCheck = true;

        /// <summary>
        /// Disposes only the designer container. The connection and timers are released by
        /// IDisposable.Dispose instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BelmeVik";
        }

        /// <summary>
        /// The handlers attached here are on static events, so they stay attached to this instance
        /// until OnStop removes them. A trial also starts its one-second timer here, before OnStart
        /// runs.
        /// </summary>
        public ComCenterService(Galsavio.Communication.Center.SerialEngine.UserActivationInfo info, ServerConfiguration config)
        {
            DebugLogWriter.WriteLog("InitializeComponent");
            InitializeComponent();
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service:  Initializing Components", null));

            _serverConfig = config;
            _autoDetectionServer = new AutoDetectionServer();
            _userInfo = info;

            // These handlers are attached before any WCF host opens, so a request made through
            // Service can already reach this instance.
            Service.ConfigurationReceived += Service_ConfigurationReceived;
            Service.ShutdownReceived += Service_ShutdownReceived;
            Service.RestartTrialTimerReceived += Service_RestartTrialTimerReceived;
            Service.LicenseInformationChangedEvent += Service_LicenseInformationChangedEvent;

            if (info.IsTrial)
            {
                // The trial lasts one hour counted from construction. Restarting the trial sets a
                // fresh hour from the time of the request.
                _trialExpired = DateTime.Now.AddHours(1);
                _previousDateTime = DateTime.Now;
                _trialTimer = new System.Timers.Timer();
                _trialTimer.Elapsed += TrialTimer_Elapsed;
                _trialTimer.Interval = 1000;
                _trialTimer.Start();
            }

            _runFileProcessListener = new Galsavio.Communication.Center.Core.Process.RunFileProcess();
            // The listener stays attached until OnStop detaches it.
            ProcessManager.Instance.AttachRunProcessProcessListener(_runFileProcessListener);
            Communication.ServerFileHandler.ObservableImplementation = ProcessManager.Instance;

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service:  Initializing Components - Completed", null));
        }

        /// <summary>
        /// Callback of _licenseCheckTimer, due at once and then every 1,800,000 ms, i.e. 30
        /// minutes. The first tick after start only refreshes the client limit. Later ticks act
        /// only during hours 0, 6, 12 and 18, and with a 30-minute period two ticks fall into each
        /// such hour, e.g. 06:10 and 06:40, so each of those hours runs the check twice.
        /// </summary>
        private void CheckEnterpriseLicense(object sender)
        {
            DebugLogWriter.WriteLog("Check ENT license");

            if (_forceClientUpdateCheck)
            {
                try
                {
                    // The availability probe throws when the server cannot be reached. The catch
                    // blocks below leave the flag set, and the next tick tries again.
                    if (IsLicenseServerAvailable())
                    {
                        UpdateEnterpriseMaxClients();
                    }
                    _forceClientUpdateCheck = false;
                }
                catch (WebException ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, ex.Message, ex.InnerException));
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, ex.Message, ex.InnerException));
                }
                return;
            }

            // Uses local hours; ticks in any other hour end here without network access.
            int hour = DateTime.Now.Hour;
            if (hour != 0 && hour != 6 && hour != 12 && hour != 18)
            {
                return;
            }

            try
            {
                if (IsLicenseServerAvailable())
                {
                    using (var licenseServer = new GalsavioLicenseServer.GalsavioLicenseServer())
                    {
                        // A true result means the license was disabled remotely. The service then
                        // records an error event and stops itself through ServiceUtility.
                        if (licenseServer.GetGalsavioCommunicationCenterLicenseDisabledState(_userInfo.LicenseKey, "", "", _userInfo.MachineID, "", _userInfo.CurrentInstalledVersion, _userInfo.LicenseType.ToString(), _userInfo.ActivationKey))
                        {
                            // Creating an event source needs rights the service account may lack.
                            // An exception here drops into the general catch, and the stop below
                            // is then skipped on this tick.
                            if (!System.Diagnostics.EventLog.SourceExists("BelmeVik"))
                            {
                                System.Diagnostics.EventLog.CreateEventSource("BelmeVik", "GalsavioCommunicationCenterEnterpriseLog");
                            }

                            using (var eventLog = new System.Diagnostics.EventLog())
                            {
                                // Writes with the source of the service's own EventLog property,
                                // which ServiceBase bases on ServiceName, here "BelmeVik".
                                eventLog.Source = EventLog.Source;
                                eventLog.WriteEntry("The license has been disabled from Galsavio Technologies and this application will exit!\nContact Galsavio Technologies for further details.", System.Diagnostics.EventLogEntryType.Error);
                            }

                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "This license has been disabled from Galsavio Technologies, contact Galsavio Technologies for further details.", new Exception("Application service will be has been shut down")));
                            ServiceUtility.StopBelmeVik();
                        }
                    }

                    // Also runs after a stop request has been issued, and whenever the license is
                    // not disabled.
                    UpdateEnterpriseMaxClients();
                }
            }
            catch (WebException ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, ex.Message, ex.InnerException));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, ex.Message, ex.InnerException));
            }
        }

        /// <summary>
        /// Sends a plain GET to the license web service's URL with a 30-second timeout and returns
        /// true for HTTP 200. Non-success statuses and network failures normally surface as a
        /// WebException from GetResponse, which both callers catch and log at Debug level.
        /// </summary>
        private static bool IsLicenseServerAvailable()
        {
            HttpWebRequest request = WebRequest.Create(new GalsavioLicenseServer.GalsavioLicenseServer().Url) as HttpWebRequest;
            request.Timeout = 30000;

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }

        /// <summary>
        /// Asks the license server for the enterprise client limit. When it differs from the stored
        /// MaxWIFIClients, it writes the encrypted value through SerialEngine into the directory of
        /// the executing assembly, rereads the activation info and runs the license-change handler.
        /// That handler rebuilds the connection, so a changed limit drops current terminal
        /// connections. A text that is not an integer makes Convert.ToInt32 throw, which the caller
        /// logs.
        /// </summary>
        private void UpdateEnterpriseMaxClients()
        {
            using (var licenseServer = new GalsavioLicenseServer.GalsavioLicenseServer())
            {
                string maxClients = licenseServer.GetGalsavioCommunicationCenterEnterpriseMaxClient(_userInfo.LicenseKey, _userInfo.MachineID, _userInfo.CurrentInstalledVersion, _userInfo.LicenseType.ToString(), _userInfo.ActivationKey);

                if (_userInfo.MaxWIFIClients != Convert.ToInt32(maxClients))
                {
                    var serialEngine = new Galsavio.Communication.Center.SerialEngine.SerialEngine("DCS");
                    serialEngine.UpdateLicenseClientInformation(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName),
                        Galsavio.Communication.Center.SerialEngine.EncryptionDecryption.Encrypt(maxClients));
                    _userInfo = serialEngine.ReadHiddenFile();
                    // Called directly with the reread info as sender, which passes that handler's
                    // type check.
                    Service_LicenseInformationChangedEvent(_userInfo, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Callback of _clientCleanupTimer, run every 30 minutes. After the first-start pass it
        /// cleans serial numbers only on ticks during hour 1, which with a 30-minute period happens
        /// twice a night.
        /// </summary>
        private void ClientCleanUp(object sender)
        {
            if (_firstStart)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Starting first-start clean-up of terminal S/N", null));
                HandleClientSerialNumbers.ForceCleanUp();
                _firstStart = false;
            }
            else if (DateTime.Now.Hour == 1)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Starting automated clean-up of terminal S/N", null));
                HandleClientSerialNumbers.ForceCleanUp();
            }

            // Zero or a negative value turns log deletion off. With 14, for example, a file
            // created 15 days ago is deleted and one created 13 days ago is kept. Only the
            // top-level files of ClientLogFilesPath are examined, and none while it is missing.
            if (_serverConfig.DeleteClientLogFilesOlderThanDays > 0 && Directory.Exists(_serverConfig.ClientLogFilesPath))
            {
                foreach (string logFile in Directory.GetFiles(_serverConfig.ClientLogFilesPath))
                {
                    var fileInfo = new FileInfo(logFile);
                    // Uses CreationTime, not LastWriteTime. A log that is still being appended to
                    // is deleted once it was created long enough ago, unless it is held open; it
                    // is then kept until a later clean-up.
                    if (fileInfo.CreationTime < DateTime.Now.AddDays(-_serverConfig.DeleteClientLogFilesOlderThanDays))
                    {
                        try
                        {
                            // A file held open by another process throws IOException here. It is
                            // logged and the loop goes on with the next file.
                            fileInfo.Delete();
                        }
                        catch (IOException ex)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, ex.Message, ex));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The sender must be a UserActivationInfo, otherwise nothing changes. The method applies
        /// the new license fully: it stops a trial timer that is no longer needed, rebuilds the
        /// connection with the new info, and starts or stops the enterprise license timer to match
        /// the license type.
        /// </summary>
        private void Service_LicenseInformationChangedEvent(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("License Info Changed");
            if (!(sender is Galsavio.Communication.Center.SerialEngine.UserActivationInfo))
            {
                return;
            }
            _userInfo = sender as Galsavio.Communication.Center.SerialEngine.UserActivationInfo;

            if (!_userInfo.IsTrial && _trialTimer != null)
            {
                try
                {
                    _trialTimer.Enabled = false;
                    // The field is not cleared after disposal.
                    _trialTimer.Dispose();
                }
                catch { }
            }

            // The old connection was built with the previous activation info, so it is discarded
            // and SetCommunication creates a new one.
            if (_connection != null)
            {
                _connection.Shutdown();
                DesubscribeEvents();
                _connection = null;
            }

            SetCommunication();

            // An enterprise timer that already runs is kept as it is. A new one starts with a tick
            // at once, and with _forceClientUpdateCheck as left by earlier ticks.
            if (_licenseCheckTimer == null)
            {
                try
                {
                    if (_userInfo.LicenseType == Galsavio.Communication.Center.SerialEngine.LicenseType.Enterprise)
                    {
                        _licenseCheckTimer = new Timer(new TimerCallback(CheckEnterpriseLicense), null, 0, 1800000);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                }
            }
            else
            {
                if (_userInfo.LicenseType != Galsavio.Communication.Center.SerialEngine.LicenseType.Enterprise)
                {
                    // Change(-1, -1) stops further callbacks before the timer is disposed.
                    _licenseCheckTimer.Change(-1, -1);
                    _licenseCheckTimer.Dispose();
                    _licenseCheckTimer = null;
                }
            }
        }

        /// <summary>
        /// Gives the trial another full hour from now. The timer restarts only when LicenseType is
        /// Trial, while the constructor decided on IsTrial. SetCommunication then turns a
        /// connection left in the Shutdown type back to WIFI, and the save persists the IsShutDown
        /// flag SetCommunication cleared.
        /// </summary>
        private void Service_RestartTrialTimerReceived(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("Retart Timer - Trial license");
            _trialExpired = DateTime.Now.AddHours(1);
            _previousDateTime = DateTime.Now;
            if (_userInfo.LicenseType == Galsavio.Communication.Center.SerialEngine.LicenseType.Trial)
            {
                _trialTimer.Enabled = true;
                _trialTimer.Start();
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Restarting Trial Timer", null));
            }
            SetCommunication();
            _serverConfig.Save();
        }

        /// <summary>
        /// Shuts the connection down and drops it. A later SetCommunication builds a new one from
        /// _serverConfig.
        /// </summary>
        private void Service_ShutdownReceived(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("Shutdown initiated");
            if (_connection == null)
            {
                return;
            }
            _connection.Shutdown();
            DesubscribeEvents();
            _connection = null;
        }

        /// <summary>
        /// Runs each second while the trial timer is on and ends the trial in two cases. One is a
        /// clock moved back: if the previous tick was at 10:00:05 and the clock now reads 09:30:00,
        /// CompareTo returns 1. The other is the deadline passing: now 11:00:01 against a deadline
        /// of 11:00:00 gives -1.
        /// </summary>
        private void TrialTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DebugLogWriter.WriteLog("Trial timer triggered.");
            _trialExpired.Subtract(DateTime.Now);
            if (_previousDateTime.CompareTo(DateTime.Now) == 1)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: The 1 hour trial time has expired", null));
                // InitializeServerShutDown does nothing when no connection exists, yet the timer
                // is still disabled below, so the trial then stays stopped until a restart
                // request.
                this.InitializeServerShutDown();
                _trialTimer.Enabled = false;
            }

            if (_trialExpired.CompareTo(DateTime.Now) == -1)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: The 1 hour trial time has expired", null));
                this.InitializeServerShutDown();
                _trialTimer.Enabled = false;
            }
            // Updated on every tick, so a clock moved back is only detected against the
            // immediately preceding tick.
            _previousDateTime = DateTime.Now;
        }

        /// <summary>
        /// The sender must be a ServerConfiguration; it is cast again on every use. A changed IP or
        /// port needs a new connection, so the old one is dropped here and SetCommunication builds
        /// a fresh one after the import. With the same endpoint, the existing connection imports
        /// the new settings instead.
        /// </summary>
        private void Service_ConfigurationReceived(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("Configuration received");
            if ((_serverConfig.ServerIP != (sender as ServerConfiguration).ServerIP)
                || (_serverConfig.ServerPort != (sender as ServerConfiguration).ServerPort))
            {
                if (_connection != null)
                {
                    _connection.Shutdown();
                    DesubscribeEvents();
                    _connection = null;
                }
            }

            _serverConfig.Import(sender as ServerConfiguration);

            ILogSettings logSettings = Logger.Instance.GetLogSettings();
            // Only the exact text "Debug" selects Debug logging. Any other value, "Info" included,
            // sets the level to Error.
            logSettings.LogLevel = (_serverConfig.LogLevel == "Debug"
                                    ? LogLevel.Debug
                                    : LogLevel.Error);
            logSettings.LogFilePath = _serverConfig.LogFilePath;
            Logger.Instance.SetLogSettings(logSettings);

            if (_connection == null)
            {
                this.SetCommunication();
            }
            else
            {
                // Needed because the connection holds its own clone of the configuration, so the
                // import into _serverConfig above does not reach it.
                _connection.Configuration.Import(sender as ServerConfiguration);
            }

            _serverConfig.Save();
            // Restarted on every configuration change, whether or not IP, port or type changed, so
            // it always advertises the saved values.
            RestartAutoDetectionService();
        }

        /// <summary>
        /// Replaces the auto-detection server with a new instance. If starting fails, the error is
        /// logged and the unstarted instance stays in the field, so OnStop can still call
        /// StopAutoDetectionService on it.
        /// </summary>
        private void RestartAutoDetectionService()
        {
            DebugLogWriter.WriteLog("Restarting autodetection service");
            _autoDetectionServer.StopAutoDetectionService();
            _autoDetectionServer = null;

            _autoDetectionServer = new AutoDetectionServer();
            try
            {
                _autoDetectionServer.StartAutoDetectionService(_serverConfig.ServerIP, _serverConfig.ServerPort, _serverConfig.CommunicationType);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to restart the Galsavio Communication Center Auto Detection Service", ex));
            }
        }

        /// <summary>
        /// Clears IsShutDown only in memory; callers that need it persisted save afterwards. Demo
        /// licenses never get a connection, and only the exact type "WIFI" creates one. Any other
        /// type, "USB" included, leaves _connection unchanged. A failure is logged and leads to
        /// InitializeServerShutDown, which has no effect while _connection is still null.
        /// </summary>
        private void SetCommunication()
        {
            DebugLogWriter.WriteLog("Setting Comm.");
            try
            {
                _serverConfig.IsShutDown = false;
                if (_userInfo.LicenseType != Galsavio.Communication.Center.SerialEngine.LicenseType.Demo)
                {
                    if (_serverConfig.CommunicationType == "WIFI")
                    {
                        this.InitializeWIFIConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                this.InitializeServerShutDown();
            }
        }

        /// <summary>
        /// Creates the connection with a clone of the configuration and the current activation
        /// info, or turns an existing connection from Shutdown back to WIFI. An existing connection
        /// in any other type is left as it is.
        /// </summary>
        private void InitializeWIFIConnection()
        {
            DebugLogWriter.WriteLog("Setting Comm. WIFI");
            if (_connection == null)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service:  Initializing WIFI Connection", null));

                ServerConfiguration cfg = ServerConfigurationManager.CloneConfiguration(_serverConfig);
                _connection = new Communication.ConnectionHandler(_userInfo.LicenseTypeString, cfg, _userInfo);

                // Handlers are attached before the type is set to WIFI, so events raised by that
                // change already reach this class.
                SubscribeEvents();

                _connection.CommunicationType = Communication.ServerCommunicationType.WIFI;
            }
            else
            {
                // After InitializeServerShutDown the type is Shutdown. This reactivates the existing
                // connection instead of creating a new one.
                if (_connection.CommunicationType == Communication.ServerCommunicationType.Shutdown)
                {
                    _connection.CommunicationType = Communication.ServerCommunicationType.WIFI;
                }
            }
        }

        /// <summary>
        /// Adds the handlers for all eleven connection events. It must be called only once per
        /// connection instance, because a second call would deliver each event twice.
        /// </summary>
        private void SubscribeEvents()
        {
            DebugLogWriter.WriteLog("Sub. To Events");
            _connection.ReplyReceived += OnReplyReceived;
            _connection.TerminalConnected += OnTerminalConnected;
            _connection.TerminalConnecting += OnTerminalConnecting;
            _connection.TerminalConnectionError += OnTerminalConnectionError;
            _connection.TerminalDisconnected += OnTerminalDisconnected;
            _connection.TransferCompleted += OnTransferCompleted;
            _connection.TransferStarted += OnTransferStarted;
            _connection.ServerInfo += OnServerInfo;
            _connection.ServerError += OnServerError;
            _connection.ProcessInfo += OnProcessInfo;
            _connection.ActiveConnectionsChanged += Connection_ActiveConnectionsChanged;
        }

        /// <summary>
        /// Removes the same eleven handlers. Callers run it on the connection the handlers were
        /// added to, before they clear _connection.
        /// </summary>
        private void DesubscribeEvents()
        {
            DebugLogWriter.WriteLog("Desub. To Events");
            _connection.ReplyReceived -= OnReplyReceived;
            _connection.TerminalConnected -= OnTerminalConnected;
            _connection.TerminalConnecting -= OnTerminalConnecting;
            _connection.TerminalConnectionError -= OnTerminalConnectionError;
            _connection.TerminalDisconnected -= OnTerminalDisconnected;
            _connection.TransferCompleted -= OnTransferCompleted;
            _connection.TransferStarted -= OnTransferStarted;
            _connection.ServerInfo -= OnServerInfo;
            _connection.ServerError -= OnServerError;
            _connection.ProcessInfo -= OnProcessInfo;
            _connection.ActiveConnectionsChanged -= Connection_ActiveConnectionsChanged;
        }

        /// <summary>
        /// Forwards the connection count reported by the handler unchanged.
        /// </summary>
        private void Connection_ActiveConnectionsChanged(object sender, int activeConnections)
        {
            Service.NotifyActiveConnectionsChanged(activeConnections);
        }


        protected virtual void OnTerminalConnected(object sender, Communication.ConnectionEventArgs e)
        {
            Service.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalConnected, e.IPAddress, e.Message));
            Service.CallClients(string.Format("{0} from: {1}", e.Message, e.IPAddress));
        }

        protected virtual void OnTerminalConnecting(object sender, Communication.ConnectionEventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: " + e.Message, null));
            Service.CallClients(e.Message);
        }

        protected virtual void OnTerminalDisconnected(object sender, Communication.ConnectionEventArgs e)
        {
            // The typed event carries no IP address; only the text line includes it.
            Service.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalDisconnected));
            Service.CallClients(e.Message + " " + e.IPAddress);
            // Stored as text: two-digit day with a dot, the full month name in the current
            // culture, a dash, the year, then the time on a 24-hour clock.
            CurrentStatus.Instance.TimeForLastConnectedClient = DateTime.Now.ToString("dd. MMMM - yyyy HH:mm:ss");
        }

        protected virtual void OnTerminalConnectionError(object sender, Communication.ConnectionEventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: " + e.Message, null));
            Service.CallClients(e.Message);
        }

        /// <summary>
        /// Logs at Info level despite the name. Sends the text with a newline appended and raises a
        /// TerminalError event with an empty IP address.
        /// </summary>
        protected virtual void OnServerError(object sender, string e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: " + e, null));
            Service.CallClients(string.Format("{0}" + System.Environment.NewLine, e));
            Service.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalError, "", e));
        }

        protected virtual void OnTransferStarted(object sender, Communication.TransferEventArgs e)
        {
            // File size is turned into text by HelperMethods.CalculateSize before the line is
            // built.
            string size = Galsavio.Communication.Center.Core.Helper.HelperMethods.CalculateSize(e.FileSize);
            Service.CallClients(Space + "[IP: " + e.IpAddress + "] " + e.Message + e.FileName + " ( " + size + " )");
        }
        protected virtual void OnTransferCompleted(object sender, Communication.TransferEventArgs e)
        {
            Service.CallClients(Space + "[IP: " + e.IpAddress + "] " + e.Message);
        }
        protected virtual void OnReplyReceived(object sender, Communication.MessageEventArgs e)
        {
            Service.CallClients(Space + "[IP: " + e.IPAddress + "] " + e.Message);
        }
        private void OnServerInfo(object sender, Communication.MessageEventArgs e)
        {
            Service.CallClients(Space + "[IP: " + e.IPAddress + "] " + e.Message);
        }

        /// <summary>
        /// Process lines carry no IP address, only the seven-space indent.
        /// </summary>
        private void OnProcessInfo(object sender, Communication.ProcessEventArgs e)
        {
            Service.CallClients(Space + e.Message);
        }

        /// <summary>
        /// Marks the configuration as shut down and persists that, then sets the type to Shutdown. It
        /// does nothing when no connection exists.
        /// </summary>
        private void InitializeServerShutDown()
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service:  Initializing Server Shut Down", null));

            if (_connection != null)
            {
                _serverConfig.IsShutDown = true;
                _serverConfig.Save();
                if (_connection != null)
                {
                    _connection.CommunicationType = Communication.ServerCommunicationType.Shutdown;
                }
            }
        }

        /// <summary>
        /// Order matters. The connection starts before the WCF hosts, and each later step has its
        /// own try block, so one failure does not prevent the others. A WCF host that fails to
        /// open stops the service, and nothing after it starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // OnStart's later steps use _serverConfig, _userInfo and _autoDetectionServer, so the
            // constructor must have run with both arguments set.
            DebugLogWriter.WriteLog("OnStart");
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Starting Service", null));
            DebugLogWriter.WriteLog("Starting Service");
            _serverConfig.CheckImportExportDirectories();

            // A null or empty error list counts as valid. With errors, no connection is created,
            // and InitializeServerShutDown has none to act on.
            if (_serverConfig.ValidationErrors == null || _serverConfig.ValidationErrors.Count == 0)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Setting Communication", null));
                this.SetCommunication();
            }
            else
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Initializing Service Shutdown due to error config", null));
                this.InitializeServerShutDown();
            }
            try
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Starting WCF Host", null));
                DebugLogWriter.WriteLog("Starting WCF Host");

                // The host is built from the Service type, so WCF creates its own instances. The
                // _service instance is the one ApplyUpdate calls directly.
                _service = new Service();
                _serviceHost = new System.ServiceModel.ServiceHost(typeof(Service));
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Opening Service Host", null));
                _serviceHost.Open();
                _serviceHost.Faulted += _serviceHost_Faulted;
                DebugLogWriter.WriteLog("WCF Host Open");

                DebugLogWriter.WriteLog("Starting Plugin Service");
                _pluginService = new PluginService();
                _pluginServiceHost = new ServiceHost(typeof(PluginService));
                _pluginServiceHost.Faulted += _serviceHost_Faulted;

                _pluginServiceHost.Open();
                DebugLogWriter.WriteLog("Plugin Service started");

            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, $"Service: {exc.Message}", exc));
                DebugLogWriter.WriteLog("Service stopping!");

                // Stop runs OnStop, which closes only hosts in the Opened state and releases the
                // rest.
                this.Stop();
                return;
            }

            try
            {
                if (_userInfo.LicenseType != Galsavio.Communication.Center.SerialEngine.LicenseType.Demo)
                {
                    // Set again so the immediate clean-up below takes the first-start branch.
                    _firstStart = true;
                    ClientCleanUp(null);
                    _clientCleanupTimer = new Timer(new TimerCallback(ClientCleanUp), null, 0, (1800000));
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }

            try
            {
                if (_userInfo.LicenseType == Galsavio.Communication.Center.SerialEngine.LicenseType.Enterprise)
                {
                    // The first license tick then refreshes only the client limit.
                    _forceClientUpdateCheck = true;
                    _licenseCheckTimer = new Timer(new TimerCallback(CheckEnterpriseLicense), null, 0, (1800000));
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }

            try
            {
                DebugLogWriter.WriteLog("Starting autodetection service");
                // A failure here is logged and the service keeps running without auto-detection.
                _autoDetectionServer.StartAutoDetectionService(_serverConfig.ServerIP, _serverConfig.ServerPort, _serverConfig.CommunicationType);
                DebugLogWriter.WriteLog("Starting autodetection service - completed");
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }

            try
            {
                DebugLogWriter.WriteLog("Starting update listener");
                _forceUpdateUtility = new ForceUpdateUtility();
                _forceUpdateUtility.ForceUpdateReceived += ForceUpdateUtility_ForceUpdateReceived;
                _forceUpdateUtility.StartListener();
                DebugLogWriter.WriteLog("Starting update listener - completed");
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to start the update listener.", exc));
            }

            try
            {
                // WMDC services are watched only for the exact type "USB".
                if (_serverConfig.CommunicationType == "USB")
                {
                    ServiceUtility.StartMonitoringWMDCServices();
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "It was not possible to monitor the WMDC services", exc));
            }
        }

        /// <summary>
        /// Stops the listener while the update runs so a second trigger cannot start a parallel
        /// update. The finally block restarts it, whether the update succeeded, failed or found
        /// nothing.
        /// </summary>
        private void ForceUpdateUtility_ForceUpdateReceived(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("ForceUpdateReceived");
            _forceUpdateUtility.StopListener();
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate.dat file found. Starting Galsavio Commmunication Center AutoUpdate.", null));

            try
            {
                // Stays null when no plugins are installed, and null is then passed on to
                // CheckAutoUpdate.
                List<PluginAutoUpdateInformation> plugins = null;

                var pluginHandler = new PluginLicenseHandler(_userInfo.MachineID, _userInfo.LicenseKey, _userInfo.IsVolumeLicense);
                pluginHandler.InitializePluginLicenses();

                if (PluginLicenseHandler.HasPluginInstalled && PluginLicenseHandler.InstalledPlugins_Static != null)
                {
                    // Plugins that run as Windows services are left out of the request.
                    plugins = PluginLicenseHandler.InstalledPlugins_Static
                        .Where(plugin => !plugin.IsWindowsService)
                        .Select(plugin => new PluginAutoUpdateInformation
                        {
                            PluginId = plugin.DecryptedModuleId,
                            Version = plugin.PluginVersion,
                            PluginName = plugin.PluginName
                        })
                        .ToList();
                }

                AutoUpdateResult result = AutoUpdateManager.CheckAutoUpdate(
                    Galsavio.Communication.Center.Core.Helper.NetworkHelper.GetProxy(_serverConfig),
                    _userInfo.LicenseKey,
                    _userInfo.MachineID,
                    _userInfo.CurrentInstalledVersion,
                    true,
                    plugins);

                HandleAutoUpdateResult(pluginHandler, result);
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }
            finally
            {
                _forceUpdateUtility.StartListener();
            }
        }

        /// <summary>
        /// Takes the result of CheckAutoUpdate. It does nothing for a null result or when the
        /// license is expired or the server was unreachable. When the product or any plugin has an
        /// update, it downloads and unpacks them, and it applies them only if that step returned no
        /// exception.
        /// </summary>
        private void HandleAutoUpdateResult(PluginLicenseHandler handler, AutoUpdateResult result)
        {
            if (result == null)
            {
                return;
            }

            // True only when at least one plugin entry reports HasUpdate. A null or empty list
            // counts as no plugin update.
            bool hasPluginUpdate = result.PluginAutoUpdateResult != null
                                   && result.PluginAutoUpdateResult.Count != 0
                                   && result.PluginAutoUpdateResult.Any(plugin => plugin.HasUpdate);

            if (result.IsLicenseExpired || result.CouldNotReachDestination)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate could not retreive update information.", null));
                return;
            }

            if (result.NewVersionExists || hasPluginUpdate)
            {
                if (HandleForceUpdate(result, hasPluginUpdate) == null)
                {
                    ApplyUpdate(handler, result);
                }
            }
            else
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate did not find any updates.", null));
            }
        }

        /// <summary>
        /// Returns null on success and the exception when an ArgumentException stops the work.
        /// Other exceptions, such as a missing AutoUpdate folder making Directory.GetFiles throw
        /// DirectoryNotFoundException, propagate to ForceUpdateUtility_ForceUpdateReceived, which
        /// logs them.
        /// </summary>
        private Exception HandleForceUpdate(AutoUpdateResult Result, bool hasPluginUpdate)
        {
            try
            {
                var updateManager = new AutoUpdateManager();

                if (Result.NewVersionExists)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate found new Galsavio Communication Center version: " + Result.Version, null));
                    updateManager.HandleDownloadUpdate(Galsavio.Communication.Center.Core.Helper.NetworkHelper.GetProxy(_serverConfig), _userInfo.LicenseKey, _userInfo.MachineID, _userInfo.CurrentInstalledVersion, Result.FileName);
                }

                if (hasPluginUpdate)
                {
                    // Each entry of PluginAutoUpdateResult is passed to
                    // HandleDownloadPluginUpdate, one after another on this thread.
                    Result.PluginAutoUpdateResult.ToList().ForEach(pluginUpdate =>
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate found new Plugin Update for Plugin: " + pluginUpdate.PluginName + " version: " + pluginUpdate.NewestVersionOnServer, null));
                        updateManager.HandleDownloadPluginUpdate(Galsavio.Communication.Center.Core.Helper.NetworkHelper.GetProxy(_serverConfig), _userInfo.LicenseKey, _userInfo.MachineID, pluginUpdate);
                    });
                }

                string autoUpdateDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate");
                // Only zip files directly inside the AutoUpdate folder under the application base
                // directory are unpacked, into that same folder.
                foreach (string zipFile in Directory.GetFiles(autoUpdateDirectory, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    ZipLibrary.ZipLibrary.Unzip(zipFile, autoUpdateDirectory, true);
                }

                return null;
            }
            catch (ArgumentException exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "BelmeVik - HandleForceUpdate error.", exc));
                return exc;
            }
        }

        /// <summary>
        /// Calls StartStopService with false for each installed plugin that runs as a Windows
        /// service before the update command is sent. Any failure, including a null _service, is
        /// logged and the command is not sent.
        /// </summary>
        private void ApplyUpdate(PluginLicenseHandler handler, AutoUpdateResult Result)
        {
            try
            {
                if (handler.InstalledPlugins != null && handler.InstalledPlugins.Count > 0)
                {
                    handler.InstalledPlugins
                        .Where(plugin => plugin.IsWindowsService)
                        .ToList()
                        .ForEach(plugin => _service.StartStopService(plugin.ServiceControllerName, false));
                }

                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "BelmeVik - ForceUpdate apply Update.", null));
                // The command is the text "Galsavio.Communication.Center.Update", a newline, and
                // then "Version:" followed by the version, for example "Version:2.1". The whole
                // command is encrypted before it is passed on.
                string updateCommand = Galsavio.Communication.Center.SerialEngine.EncryptionDecryption.Encrypt("Galsavio.Communication.Center.Update\nVersion:" + Result.Version);
                // Uses the Service instance created in OnStart, not an instance owned by the WCF
                // host.
                _service.ProcessAutoUpdate(updateCommand);
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "BelmeVik - Force apply AutoUpdate error.", exc));
            }
        }

        /// <summary>
        /// Shared by both WCF hosts; a fault is only logged, and the host is not reopened.
        /// </summary>
        private void _serviceHost_Faulted(object sender, System.EventArgs e)
        {
            DebugLogWriter.WriteLog("ServiceHost Faulted");
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "ServiceHost: Faulted", null));
        }

        protected override void OnStop()
        {
            DebugLogWriter.WriteLog("OnStop");
            // Status is saved first, before any part is stopped.
            CurrentStatus.Instance.Save();

            // Static events are removed first, so a configuration, license or trial request
            // arriving during teardown cannot rebuild the connection.
            Service.ConfigurationReceived -= Service_ConfigurationReceived;
            Service.RestartTrialTimerReceived -= Service_RestartTrialTimerReceived;
            Service.ShutdownReceived -= Service_ShutdownReceived;
            Service.LicenseInformationChangedEvent -= Service_LicenseInformationChangedEvent;

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Stopping Service", null));

            if (_forceUpdateUtility != null)
            {
                _forceUpdateUtility.ForceUpdateReceived -= ForceUpdateUtility_ForceUpdateReceived;
                _forceUpdateUtility.Dispose();
                _forceUpdateUtility = null;
            }

            if (_autoDetectionServer != null)
            {
                _autoDetectionServer.StopAutoDetectionService();
                _autoDetectionServer = null;
            }

            if (_clientCleanupTimer != null)
            {
                // Change(-1, -1) stops further callbacks before the timer is disposed.
                _clientCleanupTimer.Change(-1, -1);
                _clientCleanupTimer.Dispose();
                _clientCleanupTimer = null;
            }

            if (_licenseCheckTimer != null)
            {
                _licenseCheckTimer.Change(-1, -1);
                _licenseCheckTimer.Dispose();
                _licenseCheckTimer = null;
            }

            // The connection is shut down and its handlers removed, but the field keeps the
            // instance for IDisposable.Dispose.
            if (_connection != null)
            {
                _connection.Shutdown();
                DesubscribeEvents();
            }

            if (_serviceHost != null)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Stopping WCF Host", null));
                // Only an opened host is closed. A host that failed to open is left as it is.
                if (_serviceHost.State == CommunicationState.Opened)
                {
                    try
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Closing Service Host...", null));
                        _serviceHost.Close();
                    }
                    catch (Exception exc)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Service.OnStop: " + exc.Message, exc));
                    }
                }
            }

            if (_pluginServiceHost != null && _pluginServiceHost.State == CommunicationState.Opened)
            {
                try
                {
                    _pluginServiceHost.Close();
                }
                catch (Exception exc)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Service.OnStop: " + exc.Message, exc));
                }
            }

            try
            {
                ProcessManager.Instance.DetachRunProcessProcessListener(_runFileProcessListener);
            }
            catch (Exception exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
            }

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service.OnStop succeded", null));
        }

        /// <summary>
        /// Releases the connection, the trial timer and both threading timers. Because the class
        /// re-implements IDisposable explicitly, a call through an IDisposable reference runs this
        /// method instead of the inherited Component.Dispose, so Dispose(bool) and the designer
        /// container are not reached that way.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
            }

            if (_trialTimer != null)
            {
                _trialTimer.Dispose();
            }

            if (_clientCleanupTimer != null)
            {
                // Change(-1, -1) stops further callbacks before the timer is disposed.
                _clientCleanupTimer.Change(-1, -1);
                _clientCleanupTimer.Dispose();
            }

            if (_licenseCheckTimer != null)
            {
                _licenseCheckTimer.Change(-1, -1);
                _licenseCheckTimer.Dispose();
            }
        }
    }
}
