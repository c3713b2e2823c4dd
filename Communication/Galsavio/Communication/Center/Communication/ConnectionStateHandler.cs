/*
 * Keeps one process-wide object that switches the application between two links: a USB link, owned
 * here as a ConnectionHandler, and a WIFI link reached through ProxySingleton and a Windows
 * service. CreateConnectionStateHandler must run first. After that, SetCommunication or
 * UpdateConfiguration picks the link, and SetDataOptions pushes the stored ServerConfiguration to
 * whichever side is active. A one-second UI timer polls the service status, raises
 * ServiceStateChanged on each change and reconnects the proxy when the service reaches Running.
 * Events from the USB handler are forwarded to the proxy as messages and notifications, and
 * Dispose tears down the timer and the active link.
 */
using System;
using DataContractLibrary;
using global::Communication;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Core.Helper;
using Galsavio.Communication.Center.Proxy;
using System.Windows.Forms;
using Galsavio.Communication.Center.SerialEngine;
using System.ServiceProcess;

namespace Galsavio.Communication.Center.Communication
{
    public sealed class ConnectionStateHandler : IDisposable
    {
        /// <summary>
        /// These seven spaces are prefixed to transfer, info and process messages so that they
        /// appear indented in the message stream sent to the proxy.
        /// </summary>
        private const string Space = "       ";
        /// <summary>
        /// Set once by CreateConnectionStateHandler and never cleared, not even by Dispose.
        /// Instance is therefore null until that call and returns the same object afterwards.
        /// </summary>
        private static ConnectionStateHandler _instance;
        private ServerConfiguration _serverConfiguration;
        /// <summary>
        /// Holds "USB" or "WIFI" after SetCommunication. It starts as the configured type, so a
        /// first SetCommunication with a USB configuration skips the service shutdown.
        /// </summary>
        private string _currentCommunicationType;
        private ConnectionHandler _connection;
        private UserActivationInfo _userActivationInfo;
        /// <summary>
        /// Stays false until SetCommunication completes once, and becomes false again after
        /// Dispose. While it is false, SetCommunication reapplies the link even when the type has
        /// not changed.
        /// </summary>
        private bool _hasLoadedCommunication;
        private Timer _timer;

        private ConnectionStateHandler(ServerConfiguration config, UserActivationInfo info)
        {
            _serverConfiguration = config;
            _userActivationInfo = info;
            _currentCommunicationType = _serverConfiguration.CommunicationType;
            // This is the Windows Forms timer, so Tick runs on the thread that created the object,
            // and only while that thread pumps messages.
            _timer = new Timer();
            Initialize();
        }

        /// <summary>
        /// Wires Timer_Tick to the timer and starts polling at a 1000 ms interval.
        /// </summary>
        void Initialize()
        {
            _timer.Tick += new EventHandler(Timer_Tick);
            _timer.Interval = 1000;
            _timer.Enabled = true;
            _timer.Start();
        }

        /// <summary>
        /// Starts at the enum default of zero, which matches no ServiceControllerStatus member
        /// because they begin at Stopped = 1. The first tick therefore always counts as a change
        /// and reports the current status.
        /// </summary>
        ServiceControllerStatus _previousStatus;
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Comparing with the last seen status makes the event and the connect attempt happen
            // once per transition rather than every second. For example, ticks reading Stopped,
            // Running, Running raise the event twice and connect once.
            ServiceControllerStatus currentStatus = ServiceUtility.BelmeVikStatus;
            if (currentStatus != _previousStatus)
            {
                //only do this once
                _previousStatus = currentStatus;
                OnServiceStateChanged(currentStatus);
                if (currentStatus == ServiceControllerStatus.Running)
                {
                    ProxySingleton.Instance.Connect();
                }
            }
        }
        /// <summary>
        /// Static, so subscribers can attach before an instance exists; the argument is the new
        /// service status.
        /// </summary>
        public static event Action<ServiceControllerStatus> ServiceStateChanged;
        private void OnServiceStateChanged(ServiceControllerStatus status)
        {
            // Copying the delegate to a local first prevents a null reference if a subscriber is
            // removed on another thread between the check and the call.
            Action<ServiceControllerStatus> handler = ServiceStateChanged;
            if (handler != null)
            {
                handler(status);
            }
        }

        /// <summary>
        /// Creates the singleton only on the first call. Later calls ignore their arguments, so
        /// changes must go through UpdateConfiguration or SetCommunication.
        /// </summary>
        public static void CreateConnectionStateHandler(ServerConfiguration serverConfiguration, UserActivationInfo info)
        {
            if (_instance == null)
            {
                _instance = new ConnectionStateHandler(serverConfiguration, info);
            }
        }

        public static ConnectionStateHandler Instance { get { return _instance; } }

        public string CurrentCommunicationType
        {
            get { return _currentCommunicationType; }
        }

        /// <summary>
        /// Compares the incoming config's type with the current link. A different type goes through
        /// SetCommunication, and the same type only refreshes data options. Both paths work on the
        /// configuration stored at construction, not on the argument.
        /// </summary>
        public bool UpdateConfiguration(ServerConfiguration config)
        {
            if (config.CommunicationType != CurrentCommunicationType)
            {
                return SetCommunication();
            }
            else
            {
                return SetDataOptions();
            }
        }

        public bool SetCommunication()
        {
            // Once a link is set up, asking again for the same type returns true without touching
            // either side or resending options.
            if (_hasLoadedCommunication)
            {
                if (_serverConfiguration.CommunicationType == CurrentCommunicationType)
                {
                    return true;
                }
            }

            // Any value other than "USB" is treated as WIFI. Example: with current "WIFI" and
            // configured "USB", the service is shut down if running, a USB handler is created, the
            // type becomes "USB", and SetDataOptions then imports the configuration into that
            // handler.
            if (_serverConfiguration.CommunicationType == "USB")
            {
                if (_currentCommunicationType == "WIFI")
                {
                    HandleShutDownService();
                }
                HandleInitializeUSBConnection();
                _currentCommunicationType = "USB";
            }
            else
            {
                // Leaving USB shuts down and unhooks the handler before the type changes, so no
                // USB events reach the proxy while WIFI is active.
                HandleDisposeUSBConnection();
                _currentCommunicationType = "WIFI";  
            }
            _hasLoadedCommunication = true;
            return SetDataOptions();
        }

        /// <summary>
        /// Requests a shutdown only while the service is Running or StartPending. A failed request
        /// is logged and swallowed, so the switch to USB still proceeds.
        /// </summary>
        void HandleShutDownService()
        {
            if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running || ServiceUtility.BelmeVikStatus == ServiceControllerStatus.StartPending)
            {
                try
                {
                    ProxySingleton.Instance.ShutdownService();
                }
                catch (Exception e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                }
            }
        }

       /// <summary>
       /// Shutdown runs before unsubscribing, so events raised during shutdown still reach the
       /// handlers. Setting the field to null makes HandleInitializeUSBConnection build a fresh
       /// handler next time.
       /// </summary>
       void HandleDisposeUSBConnection()
        {
            if (_connection != null)
            {
                _connection.Shutdown();
                DesubscribeEvents();
                _connection = null;
            }
        }

        void HandleInitializeUSBConnection()
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Initializing USB Connection",null));
            if (_connection == null)
            {
                // The handler gets its own clone, so later changes to the stored configuration
                // reach it only through the Import in SetDataOptions.
                ServerConfiguration config = ServerConfigurationManager.CloneConfiguration(_serverConfiguration);
                _connection = new ConnectionHandler(_userActivationInfo.LicenseTypeString, config, _userActivationInfo);
                // Events are attached only when the handler is created, which matches the single
                // DesubscribeEvents in HandleDisposeUSBConnection, so reusing the handler never
                // adds a second set of subscriptions.
                SubscribeEvents();
            }
            _connection.CommunicationType = global::Communication.ServerCommunicationType.USB;
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "USB Connection Initialized",null));
        }
        

        /// <summary>
        /// Returns false only when sending to the running service fails with something other than
        /// an ArgumentException; an ArgumentException is rethrown to the caller. If WIFI is
        /// selected but the service is not running, nothing is sent and the result is true.
        /// </summary>
        public bool SetDataOptions()
        {
            if (CurrentCommunicationType == "WIFI")
            {
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    try
                    {
                        ProxySingleton.Instance.SetConfig(_serverConfiguration, true);
                    }
                    catch (ArgumentException)
                    {
                        throw;
                    }
                    catch (Exception exp)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                        return false;
                    }
                }
            }
            else
            {
                // In USB mode with no handler yet, nothing is imported and the result is still
                // true.
                if (_connection != null)
                {
                    _connection.Configuration.Import(_serverConfiguration);
                }
            }
            return true;
        }

        void OnTerminalConnected(object sender, ConnectionEventArgs e)
        {
            ProxySingleton.Instance.OnMessage(e.Message);
        }

        /// <summary>
        /// Reports TerminalConnected to the proxy on the connecting event, whereas
        /// OnTerminalConnected only relays the message text.
        /// </summary>
        void OnTerminalConnecting(object sender, ConnectionEventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "GUI: " + e.Message, null));
            ProxySingleton.Instance.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalConnected, e.IPAddress, e.Message));
            ProxySingleton.Instance.OnMessage(e.Message);
        }

        void OnTerminalDisconnected(object sender, ConnectionEventArgs e)
        {
            ProxySingleton.Instance.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalDisconnected));
            ProxySingleton.Instance.OnMessage(e.Message);
        }

        void OnTerminalConnectionError(object sender, ConnectionEventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Service: " + e.Message, null));
            ProxySingleton.Instance.OnMessage(e.Message);
            ProxySingleton.Instance.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalDisconnected));
        }

        void OnServerError(object sender, string e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Service: " + e, null));
            ProxySingleton.Instance.OnMessage(e + Environment.NewLine);
            // Sends an empty address, with the error text as the message.
            ProxySingleton.Instance.NotifyCommunicationEvent(new CommunicationEventArgs(CommunicationEventType.TerminalError, "" , e));
        }

        void OnTransferStarted(object sender, TransferEventArgs e)
        {
            // Builds one line from Space, the message prefix, the file name and the size from
            // CalculateSize in parentheses.
            string size = HelperMethods.CalculateSize(e.FileSize);
            ProxySingleton.Instance.OnMessage(Space + e.Message + e.FileName + " ( " + size + " )");
        }

        void OnTransferCompleted(object sender, TransferEventArgs e)
        {
            ProxySingleton.Instance.OnMessage(Space + e.Message);
        }

        void OnServerInfo(object sender, MessageEventArgs e)
        {
            ProxySingleton.Instance.OnMessage(Space + e.Message);
        }

        void OnProcessInfo(object sender, ProcessEventArgs e)
        {
           ProxySingleton.Instance.OnMessage(Space + e.Message);
        }    

        /// <summary>
        /// The int value is passed to the proxy unchanged.
        /// </summary>
        private void Connection_ActiveConnectionsChanged(object sender, int EventArgs)
        {
            ProxySingleton.Instance.NotifyActiveConnectionsChanged(EventArgs);
        }

        /// <summary>
        /// Becomes false after a switch to WIFI or after Dispose, because both paths set the field
        /// to null.
        /// </summary>
        public bool HasInitializedConnectionHandler { get { return (_connection != null); } }

        void SubscribeEvents()
        {
            //Get information from connection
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
        /// Must mirror SubscribeEvents exactly; a handler left attached would keep forwarding
        /// events from a handler that has been shut down.
        /// </summary>
        void DesubscribeEvents()
        {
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
        /// Refreshes the given configuration from the service when WIFI is active and the service
        /// is Running. In every other case, including a failed fetch or a null result, it calls
        /// Restore instead, and Save runs at the end in all cases.
        /// </summary>
        public void LoadAndUpdateConfiguration(ServerConfiguration configurationToUpdate)
        {
            if (Instance.CurrentCommunicationType == "WIFI")
            {
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    ServerConfiguration loadedConfiguration = null;
                    try
                    {
                        loadedConfiguration = ProxySingleton.Instance.GetConfig;
                    }
                    catch (Exception exp)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                    }
                    finally
                    {
                        // The outcome is decided in the finally block, so a fetch exception that
                        // was logged above still falls through to Restore and Save.
                        if (loadedConfiguration == null)
                        {
                            configurationToUpdate.Restore();
                            configurationToUpdate.Save();
                        }
                        else
                        {
                            configurationToUpdate.Import(loadedConfiguration);
                        }
                    }
                }
                else
                {
                    configurationToUpdate.Restore();
                }
            }
            else
            {
                configurationToUpdate.Restore();
            }
            configurationToUpdate.Save();
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the handler while keeping its errors from escaping, then stops the timer and
        /// closes the active link. Resetting _hasLoadedCommunication makes a later SetCommunication
        /// start over, although the singleton itself is not replaced.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_connection != null)
                {
                    _connection.Dispose();
                }
            }
            catch 
            {
            }
            finally
            {
                _connection = null;
            }

            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Dispose();
                _timer = null;
            }
            // Picks the teardown by current type: USB goes through HandleDisposeUSBConnection, and
            // WIFI disconnects the proxy.
            if (CurrentCommunicationType == "USB")
            {
                HandleDisposeUSBConnection();
            }
            else
            {
                ProxySingleton.Instance.Disconnect();
            }
            _hasLoadedCommunication = false;
        }

        #endregion
    }
}
