/*
 * Keeps one client connection to the communication center service over a local named pipe, exposes
 * the service's operations to callers, and raises events for connection changes and for messages
 * the service pushes back. Most server operations first call
 * VerifyCanConnectedAndConnectIfDisconnected, which throws when ServiceUtility.BelmeVikStatus is
 * not Running and otherwise rebuilds and opens _proxy if needed. Most operations then start an
 * asynchronous call whose callback logs errors, while a few poll a completion flag so they can
 * return a result synchronously. The shared _proxy is replaced by CreateBinding and cleared by
 * AbortProxy, which the Faulted handler, Disconnect and HandleRunProcess all call, so the next
 * operation reconnects. After a successful connect, a timer sends StillAlive every 30 seconds
 * until keep-alive is switched off.
 */
namespace Galsavio.Communication.Center.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceProcess;
    using System.Threading;
    using DataContractLibrary;
    using Galsavio.Communication.Center.Core.Process;
    using Galsavio.Communication.Center.SerialEngine;
    using Galsavio.Communication.Center.Utility;

    /// <summary>
    /// ConcurrencyMode.Multiple with UseSynchronizationContext false means callbacks from the
    /// service run on WCF worker threads and may overlap, so event handlers are not invoked on the
    /// caller's UI thread and must marshal their own work if they need it.
    /// </summary>
    [CallbackBehavior(
        ConcurrencyMode = ConcurrencyMode.Multiple,
        UseSynchronizationContext = false,
        AutomaticSessionShutdown = true)]
    public sealed class ProxySingleton : IServiceCallback, IDisposable
    {
        /// <summary>
        /// Guards the lazy creation in Instance, so concurrent first calls still get one shared
        /// object.
        /// </summary>
        private static readonly object _singletonLock = new object();

        private static ProxySingleton _singleton;

        /// <summary>
        /// Current channel to the service: CreateBinding sets it and AbortProxy sets it to null.
        /// The keep-alive tick and the Verify and Connect paths check it for null before using it.
        /// </summary>
        private ServiceProxy _proxy;
        /// <summary>
        /// Keep-alive interval in milliseconds, used both as the first delay and as the period when
        /// keep-alive is switched on.
        /// </summary>
        private int _keepAliveTimout = 30000;

        /// <summary>
        /// Timeout last applied to all four binding timeouts; CreateBinding never leaves it below
        /// 30 seconds.
        /// </summary>
        private TimeSpan _timeout;

        /// <summary>
        /// Callback context that wraps this object; every ServiceProxy built by CreateBinding
        /// reuses it, so service callbacks land on this instance.
        /// </summary>
        private InstanceContext site;

        private bool _isKeepAliveEnabled;
        private Timer _keepAliveTimer;
        /// <summary>
        /// Set while a StillAlive call is in progress, so an overlapping timer tick skips instead
        /// of sending a second call.
        /// </summary>
        private bool _isSendingKeepAlive;

        /// <summary>
        /// Raised with ProxyEventArgs.Connected from the Connect callback and with
        /// ProxyEventArgs.Disconnected from Disconnect.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used later")]
        public event ProxyEventHandler<ProxyEventArgs> ConnectionEvents;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used later")]
        public event ProxyEventHandler<ServerConfiguration> ConfigurationReceived;

        /// <summary>
        /// Raised through OnMessage, both for text passed to Notify and for the fixed trial-expiry
        /// message.
        /// </summary>
        public event ProxyEventHandler<string> MessageReceived;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used later")]
        public event ProxyEventHandler<CommunicationEventArgs> CommunicationEvents;

        /// <summary>
        /// Raised by NotifyActiveConnectionsChanged with the count it receives.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used later")]
        public event ProxyEventHandler<int> ActiveConnectionsChanged;

        public ProxySingleton()
        {
            _timeout = TimeSpan.FromMinutes(1);
            // The instance context must exist before CreateBinding runs, because the new
            // ServiceProxy is built with it.
            site = new InstanceContext(this);
            CreateBinding();
            // The timer starts out stopped; it only sends once a connect completes and turns
            // keep-alive on.
            SetupTimer();
        }

        private void CreateBinding()
        {
            CreateBinding(TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Builds a fresh ServiceProxy with the given timeout applied to open, send, receive and
        /// close, then replaces _proxy with it. The previous proxy is not closed here;
        /// HandleRunProcess aborts it first. Timeouts under 30 seconds fall back to 60: 45 seconds
        /// is kept, while 25 seconds becomes 60.
        /// </summary>
        private void CreateBinding(TimeSpan timeout)
        {
            if (timeout >= TimeSpan.FromSeconds(30))
            {
                _timeout = timeout;
            }
            else
            {
                _timeout = TimeSpan.FromSeconds(60);
            }

            // Named pipe endpoints in WCF are reachable only on the same machine, which matches
            // the localhost address below; Transport mode secures the pipe itself.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            binding.CloseTimeout = _timeout;
            binding.ReceiveTimeout = _timeout;
            binding.SendTimeout = _timeout;
            binding.OpenTimeout = _timeout;

            var endpoint = new EndpointAddress("net.pipe://localhost/GalsavioCommunicationCenter/service");

            _proxy = new ServiceProxy(site, binding, endpoint);
            // With this subscription, any fault on the new channel turns keep-alive off and aborts
            // the proxy. AbortProxy and Disconnect remove the handler before they discard the
            // proxy.
            _proxy.InnerDuplexChannel.Faulted += InnerDuplexChannel_Faulted;
        }

        private void SetupTimer()
        {
            // Each tick runs on a thread-pool thread and only sends when keep-alive is on and no
            // earlier StillAlive is still pending.
            _keepAliveTimer = new Timer(x =>
            {
                if (_isKeepAliveEnabled && !_isSendingKeepAlive)
                {
                    _isSendingKeepAlive = true;
                    try
                    {
                        // _proxy is null between AbortProxy and the next CreateBinding, so ticks
                        // in that window do nothing.
                        if (_proxy != null)
                        {
                            _proxy.StillAlive();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed StillAlive is only logged here; if the channel faulted, the
                        // Faulted handler does the cleanup.
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                    }
                    finally
                    {
                        // Reset in finally, so one failed send does not block every later tick.
                        _isSendingKeepAlive = false;
                    }
                }
            });
            // Keeps the timer from firing until KeepAliveEnabled is set to true.
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs when the channel faults: it stops keep-alive and discards the proxy, so the next
        /// operation builds a new one. Errors are swallowed so that nothing escapes into the
        /// channel's event raising.
        /// </summary>
        private void InnerDuplexChannel_Faulted(object sender, EventArgs e)
        {
            try
            {
                KeepAliveEnabled = false;
                AbortProxy();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lazily creates one shared ProxySingleton under _singletonLock. Construction only builds
        /// the proxy and the timer; it does not connect.
        /// </summary>
        public static ProxySingleton Instance
        {
            get
            {
                lock (_singletonLock)
                {
                    if (_singleton == null)
                    {
                        _singleton = new ProxySingleton();
                    }

                    return _singleton;
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message unless
        /// ServiceUtility.BelmeVikStatus reports Running. Its callers let this exception escape to
        /// their own callers.
        /// </summary>
        private void VerifyGalsavioCommunicationCenterIsRunning()
        {
            if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(
                    "It is not possible to perform the required action due to Galsavio Communication Center Service is not running\n\n" +
                    "Please start Galsavio Communication Center Service to continue");
            }
        }

        private void VerifyCanConnectedAndConnectIfDisconnected()
        {
            VerifyCanConnectedAndConnectIfDisconnected(false);
        }

        /// <summary>
        /// Makes sure a proxy exists and, unless it is already Opened, starts connecting. With
        /// waitForConnected false the connect is only started, not awaited; only HandleRunProcess
        /// passes true.
        /// </summary>
        private void VerifyCanConnectedAndConnectIfDisconnected(bool waitForConnected)
        {
            VerifyGalsavioCommunicationCenterIsRunning();

            // A null proxy here can only come from an earlier AbortProxy.
            if (_proxy == null)
            {
                CreateBinding();
            }

            if (_proxy.State != CommunicationState.Opened)
            {
                Connect(waitForConnected);
            }
        }

        public void Connect()
        {
            Connect(false);
        }

        /// <summary>
        /// Unlike the Verify methods, Connect does not throw: when the service is not running it
        /// returns silently, and other errors are logged.
        /// </summary>
        public void Connect(bool waitForConnected)
        {
            try
            {
                if (ServiceUtility.BelmeVikStatus != ServiceControllerStatus.Running)
                {
                    return;
                }

                // A Closed or Faulted WCF channel cannot be reopened, so a new proxy is built; a
                // proxy in the Created or Opening state is reused.
                if (_proxy == null || _proxy.State == CommunicationState.Closed ||
                    _proxy.State == CommunicationState.Faulted)
                {
                    CreateBinding();
                }

                // An open proxy needs no work, and neither keep-alive nor the Connected event is
                // triggered again.
                if (_proxy.State == CommunicationState.Opened)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                return;
            }

            try
            {
                // The callback completes the connect. Only a successful EndConnect turns
                // keep-alive on and raises Connected; a failure is only logged.
                var result = _proxy.BeginConnect(
                    callback =>
                    {
                        try
                        {
                            _proxy.EndConnect(callback);
                            KeepAliveEnabled = true;
                            OnProxyEvent(ProxyEventArgs.Connected);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);

                if (waitForConnected)
                {
                    // Blocks until the connect operation completes; the callback that enables
                    // keep-alive may still be running when this returns.
                    result.AsyncWaitHandle.WaitOne();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
            }
        }

        /// <summary>
        /// Blocks the caller, polling every 100 ms, until the service answers. A failure in
        /// EndProcessAutoUpdate is logged and yields false, while a failure in the Verify step
        /// throws to the caller.
        /// </summary>
        public bool ProcessAutoUpdate(string arguments)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                bool autoResult = false;
                bool completed = false;
                _proxy.BeginProcessAutoUpdate(arguments, x =>
                {
                    try
                    {
                        autoResult = _proxy.EndProcessAutoUpdate(x);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                    }
                    completed = true;
                },
                                                                null);
                // IsCompleted turns true before the callback stores the result, so the loop
                // waits for the callback itself.
                while (!completed)
                {
                    Thread.Sleep(100);
                }
                return autoResult;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns as soon as the request is started; errors at completion are only logged, on the
        /// callback thread.
        /// </summary>
        public void RefreshRegisteredGalsavioClients()
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginRefreshRegisteredGalsavioClients(
                    x =>
                    {
                        try
                        {
                            _proxy.EndRefreshRegisteredGalsavioClients(x);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Starts the request and returns. A failure to start it is logged with the GUI Proxy
        /// prefix and rethrown, while a failure at completion is only logged.
        /// </summary>
        public void LicenseInformationChanged(UserActivationInfo info)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginLicenseInformationChanged(
                    info,
                    callback =>
                    {
                        try
                        {
                            _proxy.EndLicenseInformationChanged(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Blocks until the service returns the configuration. Any failure after the call starts
        /// yields null, but the exception from the Verify step sits outside the try and still
        /// reaches the caller.
        /// </summary>
        public ServerConfiguration GetConfig
        {
            get
            {
                VerifyCanConnectedAndConnectIfDisconnected();

                try
                {
                    ServerConfiguration config = null;
                    bool completed = false;

                    _proxy.BeginGetConfig(x =>
                    {
                        try
                        {
                            config = _proxy.EndGetConfig(x);
                        }
                        catch
                        {
                            config = null;
                        }
                        completed = true;
                    },
                                               null);
                    // IsCompleted turns true before the callback stores config, so the loop waits
                    // for the callback itself.
                    while (!completed)
                    {
                        Thread.Sleep(100);
                    }
                    return config;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Uses the same blocking poll as GetConfig: it returns null on any failure after the
        /// Verify step, and that step can still throw.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used later")]
        public Dictionary<string, List<ProcessListenerAction>> GetRegisteredRunProcessListeners
        {
            get
            {
                VerifyCanConnectedAndConnectIfDisconnected();

                try
                {
                    Dictionary<string, List<ProcessListenerAction>> result = null;
                    bool completed = false;

                    // Exceptions from EndGetRegisteredRunProcessListeners are raised on the
                    // callback thread, so they are caught there and leave the result null.
                    _proxy.BeginGetRegisteredRunProcessListeners(
                        x =>
                        {
                            try
                            {
                                result = _proxy.EndGetRegisteredRunProcessListeners(x);
                            }
                            catch
                            {
                                result = null;
                            }
                            completed = true;
                        }, null);
                    while (!completed)
                    {
                        Thread.Sleep(100);
                    }
                    return result;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Turning keep-alive on schedules the first StillAlive after _keepAliveTimout ms and then
        /// one every _keepAliveTimout ms; turning it off halts the timer.
        /// </summary>
        private bool KeepAliveEnabled
        {
            get { return _isKeepAliveEnabled; }
            set
            {
                if (!value)
                {
                    _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                else
                {
                    _keepAliveTimer.Change(_keepAliveTimout, _keepAliveTimout);
                }
                _isKeepAliveEnabled = value;
            }
        }

        /// <summary>
        /// Synchronous call that blocks until the service replies. A false reply becomes an
        /// ArgumentException, which is logged and rethrown; other exceptions pass through unlogged.
        /// </summary>
        public void SetConfig(ServerConfiguration config, bool restartRequired)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                bool result = _proxy.SetConfig(config, restartRequired);

                if (!result)
                {
                    throw new ArgumentException(
                        "It was not possible to apply the settings due to the service could not validate the configuration\n\n" +
                        "Please refer to log for more information");
                }
            }
            catch (ArgumentException e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Starts the request and returns without waiting. Start failures are logged and rethrown;
        /// completion failures are only logged.
        /// </summary>
        public void HandleAutoStart(string path, bool enabled)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginHandleAutoStart(
                    path,
                    enabled,
                    callback =>
                    {
                        try
                        {
                            _proxy.EndHandleAutoStart(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as HandleAutoStart, passing the controller name and the start
        /// flag to BeginStartStopService.
        /// </summary>
        public void HandleStartStopService(string serviceControllerName, bool startService)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginStartStopService(
                    serviceControllerName,
                    startService,
                    callback =>
                    {
                        try
                        {
                            _proxy.EndStartStopService(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Starts the shutdown request and returns; it does not wait for the service to stop.
        /// </summary>
        public void ShutdownService()
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                // Errors from EndShutdown are raised on the callback thread and logged there.
                _proxy.BeginShutdown(
                    callback =>
                    {
                        try
                        {
                            _proxy.EndShutdown(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    },
                    null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the same service operation as HandleUninstallServicePlugin, passing true where
        /// that method passes false. It blocks, polling every 100 ms, and returns false if
        /// EndHandleUninstallInstallServicePlugin throws.
        /// </summary>
        public bool HandleInstallServicePlugin(string path, string serviceControllerName)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                bool returnVal = false;
                bool completed = false;
                _proxy.BeginHandleUninstallInstallServicePlugin(
                    path,
                    serviceControllerName,
                    true,
                    callback =>
                    {
                        try
                        {
                            returnVal = _proxy.EndHandleUninstallInstallServicePlugin(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                        completed = true;
                    },
                    null);
                while (!completed)
                {
                    Thread.Sleep(100);
                }
                return returnVal;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a process synchronously on the service over a proxy rebuilt with a timeout sized to
        /// that process stage, rather than the default of 60 seconds.
        /// </summary>
        public void HandleRunProcess(ProcessListenerType typeToRun, ServerConfiguration config,
                                     string importParameterValue, string exportParameterValue)
        {
            try
            {
                // Discards the current proxy, so the one built below with the stage timeout takes
                // its place.
                AbortProxy();

                TimeSpan timeout = TimeSpan.FromMinutes(1);

                // The timeout is the stage's configured value divided by 1000 and taken as
                // seconds, plus 20 seconds: a Before timeout of 120000 gives 140 seconds. Any
                // other stage keeps 1 minute. CreateBinding raises results under 30 seconds to 60,
                // so 5000 gives 25 seconds and then 60.
                switch (typeToRun)
                {
                    case ProcessListenerType.Before:
                        timeout =
                            TimeSpan.FromSeconds(config.RunFileProcessBeforeTimeout / 1000).Add(
                                TimeSpan.FromSeconds(20));
                        break;
                    case ProcessListenerType.Between:
                        timeout =
                            TimeSpan.FromSeconds(config.RunFileProcessBetweenTimeout / 1000).Add(
                                TimeSpan.FromSeconds(20));
                        break;
                    case ProcessListenerType.After:
                        timeout =
                            TimeSpan.FromSeconds(config.RunFileProcessAfterTimeout / 1000).Add(
                                TimeSpan.FromSeconds(20));
                        break;
                }

                CreateBinding(timeout);
                // Waits for the connect, so the synchronous call below goes over a channel that
                // has finished connecting. This proxy, with its longer timeouts, stays in use for
                // later calls until it is aborted or faults.
                VerifyCanConnectedAndConnectIfDisconnected(true);

                // Keep-alive is paused during the call and resumed afterwards; if the call throws,
                // it is not resumed.
                KeepAliveEnabled = false;
                _proxy.HandleRunProcess(typeToRun.ToString(), config, importParameterValue,
                                        exportParameterValue);
                KeepAliveEnabled = true;
            }
            catch (FaultException<ExceptionDetail> e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "GUI Proxy: " + e.Message, e));
                throw new InvalidOperationException("An error occured while running process on server\n\n" + "Please try again");
            }
            catch (Exception)
            {
                AbortProxy();
                throw;
            }
        }

        /// <summary>
        /// Mirrors HandleInstallServicePlugin with false as the third argument, using the same
        /// blocking poll and returning false on a failed completion.
        /// </summary>
        public bool HandleUninstallServicePlugin(string path, string serviceControllerName)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                bool returnVal = false;
                bool completed = false;
                _proxy.BeginHandleUninstallInstallServicePlugin(
                    path,
                    serviceControllerName,
                    false,
                    callback =>
                    {
                        try
                        {
                            returnVal = _proxy.EndHandleUninstallInstallServicePlugin(callback);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                        completed = true;
                    },
                    null);
                while (!completed)
                {
                    Thread.Sleep(100);
                }
                return returnVal;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The catch covers only starting the call; EndRestartTrialTimer runs later on the callback
        /// thread, outside it. A start failure is logged and reported as an ArgumentException.
        /// </summary>
        public void RestartTrialTimer()
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginRestartTrialTimer(callback => _proxy.EndRestartTrialTimer(callback), null);
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                throw new ArgumentException("Could not restart trial timer");
            }
        }

        /// <summary>
        /// Raises ConnectionEvents synchronously on the calling thread; for Connected, that is the
        /// thread running the BeginConnect callback.
        /// </summary>
        private void OnProxyEvent(ProxyEventArgs e)
        {
            if (ConnectionEvents != null)
            {
                ConnectionEvents(this, e);
            }
        }

        private void OnConfigurationEvent(ServerConfiguration e)
        {
            if (ConfigurationReceived != null)
            {
                ConfigurationReceived(this, e);
            }
        }

        public void OnMessage(string text)
        {
            if (MessageReceived != null)
            {
                MessageReceived(this, text);
            }
        }

        /// <summary>
        /// Passes the text unchanged to MessageReceived through OnMessage.
        /// </summary>
        public void Notify(string text)
        {
            OnMessage(text);
        }

        /// <summary>
        /// Talks to the service only when it is running. The Faulted handler is removed first, so
        /// the disconnect cannot trigger the fault cleanup, and Disconnected is raised only if
        /// _proxy.Disconnect succeeds. AbortProxy runs in finally whatever happened above.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (ServiceUtility.BelmeVikStatus == ServiceControllerStatus.Running)
                {
                    if (_proxy != null)
                    {
                        _proxy.InnerDuplexChannel.Faulted -= InnerDuplexChannel_Faulted;
                        _proxy.Disconnect();

                        OnProxyEvent(ProxyEventArgs.Disconnected);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
            }
            finally
            {
                AbortProxy();
            }
        }

        /// <summary>
        /// Tries a graceful Close only when the channel is Opened and ignores any error from it,
        /// then aborts and clears _proxy so the next Connect or Verify builds a new proxy. If the
        /// abort itself throws, the error is logged and _proxy keeps its old value.
        /// </summary>
        public void AbortProxy()
        {
            if (_proxy != null)
            {
                try
                {
                    try
                    {
                        if (_proxy.State == CommunicationState.Opened)
                        {
                            _proxy.Close();
                        }
                    }
                    catch
                    {
                    }

                    // Unsubscribing before Abort keeps the discarded channel from calling back
                    // into this instance.
                    _proxy.InnerDuplexChannel.Faulted -= InnerDuplexChannel_Faulted;
                    _proxy.Abort();
                    _proxy = null;
                }
                catch (Exception e)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                }
            }
        }

        /// <summary>
        /// Passes the arguments to CommunicationEvents when at least one handler is attached.
        /// </summary>
        public void NotifyCommunicationEvent(CommunicationEventArgs eventArgs)
        {
            if (CommunicationEvents != null)
            {
                CommunicationEvents(this, eventArgs);
            }
        }

        /// <summary>
        /// Reports trial expiry through MessageReceived with a fixed text rather than through a
        /// separate event.
        /// </summary>
        public void NotifyTrialTimeExpired()
        {
            OnMessage("Trial Time has expired, Service is shut down");
        }

        public void NotifyActiveConnectionsChanged(int activeConnections)
        {
            if (ActiveConnectionsChanged != null)
            {
                ActiveConnectionsChanged(this, activeConnections);
            }
        }

        /// <summary>
        /// Disposes the timer and the proxy and swallows every error. If _proxy is null because
        /// AbortProxy ran, the dereference throws, the empty catch absorbs it, and disposal of the
        /// proxy is skipped.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_keepAliveTimer != null)
                {
                    _keepAliveTimer.Dispose();
                }
                _proxy.InnerDuplexChannel.Faulted -= InnerDuplexChannel_Faulted;
                ((IDisposable)_proxy).Dispose();
            }
            catch
            {
            }
        }
    }
}
