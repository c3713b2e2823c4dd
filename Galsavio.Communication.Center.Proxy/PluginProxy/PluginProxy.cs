/*
 * Connects a plugin to the service's PluginService endpoint over a local named-pipe duplex
 * channel, registers the plugin's run-process listener actions, and relays the service's before,
 * between and after callbacks to that local listener, then reports completion or error back to the
 * service. The channel in _proxy is rebuilt on demand whenever it is null, closed or faulted, and
 * the fault handler aborts and clears it so the next operation starts fresh. Once Connect
 * succeeds, a keep-alive timer calls StillAlive every five minutes; a fault stops it. The expected
 * order is to construct, then connect (directly or through any operation that verifies the
 * connection), then attach a listener, and finally Dispose to stop the timer and end the session.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using Galsavio.Communication.Center.Proxy.PluginProxy;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.Proxy.PluginProxy
{
    /// <summary>
    /// Callbacks are dispatched on pool threads, possibly several at once, and are not posted to
    /// any UI synchronization context, so listener code must cope with concurrent calls on
    /// arbitrary threads.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class PluginProxy : IPluginServiceCallback, IDisposable
    {
        /// <summary>
        /// Current channel to the service; the fault handler sets it to null and Connect or
        /// VerifyCanConnectedAndConnectIfDisconnected builds a replacement.
        /// </summary>
        protected PluginServiceProxy _proxy;
        /// <summary>
        /// One InstanceContext wrapping this object, reused for every rebuilt channel so that
        /// service callbacks always reach this same instance.
        /// </summary>
        private InstanceContext _site;
        private ProxyEventHandler<ProxyEventArgs> _connectionEvents;

        /// <summary>
        /// Synchronized accessors lock on this instance, so concurrent subscribe and unsubscribe
        /// calls cannot lose a handler while the delegate chain is combined or removed.
        /// </summary>
        public event ProxyEventHandler<ProxyEventArgs> ConnectionEvents
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _connectionEvents = (ProxyEventHandler<ProxyEventArgs>)Delegate.Combine(_connectionEvents, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _connectionEvents = (ProxyEventHandler<ProxyEventArgs>)Delegate.Remove(_connectionEvents, value);
            }
        }

        /// <summary>
        /// 5*60*1000 = 300000 ms, five minutes, used by KeepAliveEnabled as both the first delay
        /// and the repeat period.
        /// </summary>
        private int _keepAliveTimout = 5*60*1000;
        /// <summary>
        /// Target for forwarded callbacks; while it is null, the OnRunProcess callbacks do nothing
        /// and report nothing back.
        /// </summary>
        private Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessListener _processListener;
        string _name;
        bool _isKeepAliveEnabled = false;
        Timer _keepAliveTimer;

        /// <summary>
        /// Builds the channel without opening it; the keep-alive timer starts out stopped until a
        /// Connect succeeds.
        /// </summary>
        internal PluginProxy(string name)
        {
            _name = name;
            _site = new InstanceContext(this);
            _proxy = new PluginServiceProxy(_site, new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/GalsavioCommunicationCenter/PluginService"));
            _proxy.InnerDuplexChannel.Faulted += InnerDuplexChannel_Faulted;
            
            SetupTimer();
        }

        private void SetupTimer()
        {
            // The callback runs on a pool thread and checks the flag because a tick may already be
            // queued when keep-alive is turned off; a failed ping is only logged, since an
            // unhandled exception on a timer thread would end the process.
            _keepAliveTimer = new Timer(x =>
            {
                if (_isKeepAliveEnabled)
                {
                    try
                    {
                        _proxy.StillAlive();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, ex.Message, ex));
                    }
                }
            });
            // Keeps the timer disarmed until KeepAliveEnabled is set to true.
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Stops the keep-alive pings, unhooks this handler from the dead channel, aborts it and
        /// clears _proxy so the next operation builds a new channel; any error during cleanup is
        /// swallowed.
        /// </summary>
        private void InnerDuplexChannel_Faulted(object sender, EventArgs e)
        {
            try
            {
                KeepAliveEnabled = false;
                if (_proxy != null)
                {
                    _proxy.InnerDuplexChannel.Faulted -= InnerDuplexChannel_Faulted;
                    _proxy.Abort();
                    _proxy = null;
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Throws ArgumentException if the service is not running; otherwise it makes sure a
        /// channel exists and tries to open it. Connect swallows its own failures, so the channel
        /// can still be unopened afterwards, and the caller's next call then fails, is logged and
        /// is rethrown.
        /// </summary>
        private void VerifyCanConnectedAndConnectIfDisconnected()
        {
            VerifyGalsavioCommunicationCenterIsRunning();

            if (_proxy == null)
            {
                _proxy = new PluginServiceProxy(_site, new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/GalsavioCommunicationCenter/PluginService"));
                _proxy.InnerDuplexChannel.Faulted += InnerDuplexChannel_Faulted;
            }
            // A newly built channel is in the Created state, so this condition also covers first
            // use after a fault.
            if (_proxy.State != System.ServiceModel.CommunicationState.Opened) Connect();
        }

        private void VerifyGalsavioCommunicationCenterIsRunning()
        {
            // BelmeVikStatus reports the Windows service status; anything other than Running,
            // including Starting or Paused, is rejected.
            if (Utility.ServiceUtility.BelmeVikStatus != System.ServiceProcess.ServiceControllerStatus.Running)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Plugin Proxy: Galsavio communication center is not running", null));
                throw new ArgumentException("It is not possible to perform the required action due to\nGalsavio Communication Center Service is not running\n\nPlease start Galsavio Communication Center Service to continue");
            }
        }

        #region IPluginProxy Members
        /// <summary>
        /// Unlike the verify path, this returns silently when the service is not running and logs
        /// failures instead of throwing. It rebuilds the channel if it is null, Closed or Faulted,
        /// and returns early if the channel is already Opened, so the service never sees a second
        /// Connect on the same session.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (Utility.ServiceUtility.BelmeVikStatus != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    return;
                }

                if ((null == _proxy) || (_proxy.State == System.ServiceModel.CommunicationState.Closed) || (_proxy.State == System.ServiceModel.CommunicationState.Faulted))
                {
                    _proxy = new PluginServiceProxy(_site, new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/GalsavioCommunicationCenter/PluginService"));
                    _proxy.InnerDuplexChannel.Faulted += InnerDuplexChannel_Faulted;
                }

                if (_proxy.State == System.ServiceModel.CommunicationState.Opened)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                return;
            }

            try
            {
                _proxy.Connect(_name);
                // Keep-alive is armed and Connected is raised only after the service has accepted
                // Connect with this proxy's name.
                KeepAliveEnabled = true;
                OnProxyEvent(ProxyEventArgs.Connected);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
            }
        }

        /// <summary>
        /// Registers the listener's actions without a service controller name.
        /// </summary>
        [Obsolete("Use AttachRunProcessListener(String listener, String serviceControllerName")]
        public void AttachRunProcessListener(Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessListener listener)
        {
            // The listener is stored before the connection check, so it remains the callback
            // target even when that check throws.
            _processListener = listener;

            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.AttachRunProcessProcessListener(listener.Actions);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        public void AttachRunProcessListenerWithServiceName(Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessListener listener, String serviceControllerName)
        {
            _processListener = listener;

            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.AttachRunProcessProcessListenerWithServiceName(listener.Actions, serviceControllerName);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// The service-side detach takes no arguments; the listener passed in only replaces the
        /// stored callback target.
        /// </summary>
        public void DetachRunProcessBeforeListener(Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessListener listener)
        {
            _processListener = listener;

            VerifyCanConnectedAndConnectIfDisconnected();
            
            try
            {
                _proxy.DetachRunProcessProcessListener();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        public void HandleStartStopService(string serviceControllerName, bool startService)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                // Fire-and-forget: this returns before the service acts. Errors from
                // EndStartStopService are logged on the completion thread, and only errors raised
                // while starting the call reach the caller.
                _proxy.BeginStartStopService(serviceControllerName, startService, (System.IAsyncResult callback) =>
                {
                    try
                    {
                        _proxy.EndStartStopService(callback);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                    }

                }, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        #endregion
        #region IPluginProxyCallback Members

        /// <summary>
        /// Invokes ConnectionEvents with this proxy as sender; within this class only Connected is
        /// raised.
        /// </summary>
        private void OnProxyEvent(ProxyEventArgs e)
        {
            if (_connectionEvents != null)
            _connectionEvents(this, e);
        }

        /// <summary>
        /// Setting true arms the timer so the first ping comes after 300000 ms and then repeats at
        /// that interval; setting false disarms it. The flag is written after the timer change.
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
        /// Tells the service asynchronously that the local listener finished; it reconnects first
        /// and throws ArgumentException if the service is not running.
        /// </summary>
        private void OnRunProcessCompleted()
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginOnRunProcessCompleted((System.IAsyncResult callback) =>
                {
                    try
                    {
                        _proxy.EndOnRunProcessCompleted(callback);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, ex.Message, ex));
                    }

                }, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Sends the listener's exception message to the service asynchronously, using the same
        /// reconnect and logging pattern as OnRunProcessCompleted.
        /// </summary>
        private void OnRunProcessError(string error)
        {
            VerifyCanConnectedAndConnectIfDisconnected();

            try
            {
                _proxy.BeginOnRunProcessError(error, (System.IAsyncResult callback) =>
                {
                    try
                    {
                        _proxy.EndOnRunProcessError(callback);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, ex.Message, ex));
                    }

                }, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Text the service sends to every connected plugin; a plugin proxy has no display, so it is logged.
        /// </summary>
        public void Notify(string text)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + text, null));
        }

        /// <summary>
        /// Runs the listener synchronously on the callback thread, then reports completion. An
        /// exception from the listener or from the completion report is logged and sent as an error
        /// report, and if that report also fails, the exception leaves this callback.
        /// </summary>
        public void OnRunProcessBefore(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param)
        {
            if (_processListener != null)
            {
                try
                {
                    _processListener.OnRunProcessBefore(actionToRun, param);
                    OnRunProcessCompleted();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                    OnRunProcessError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Same forwarding and reporting pattern as OnRunProcessBefore, for the between stage.
        /// </summary>
        public void OnRunProcessBetween(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param)
        {
            if (_processListener != null)
            {
                try
                {
                    _processListener.OnRunProcessBetween(actionToRun, param);
                    OnRunProcessCompleted();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                    OnRunProcessError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Same forwarding and reporting pattern as OnRunProcessBefore, for the after stage.
        /// </summary>
        public void OnRunProcessAfter(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param)
        {
            if (_processListener != null)
            {
                try
                {
                    _processListener.OnRunProcessAfter(actionToRun, param);
                    OnRunProcessCompleted();
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "PluginProxy: " + ex.Message, ex));
                    OnRunProcessError(ex.Message);
                }
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the timer first so that no ping runs during the disconnect; a failure there is
        /// ignored so the channel is still closed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_keepAliveTimer != null) _keepAliveTimer.Dispose();
            }
            catch (Exception ex)
            {
                
            }
            try
            {
                if (_proxy != null)
                {
                    // Disconnect is a one-way terminating operation that ends the session. Any
                    // failure here, such as a faulted channel, aborts the channel instead so that
                    // Dispose never throws.
                    _proxy.Disconnect();
                    ((IDisposable)_proxy).Dispose();
                }
            }
            catch (Exception ex)
            {
                // Aborting releases the channel without waiting on a session that could not be
                // ended normally.
                if (_proxy != null) _proxy.Abort();
            }
        }

        #endregion
    }
}

namespace Galsavio.Communication.Center.Proxy
{
    /// <summary>
    /// Despite its name, this is an enum of connection states, passed as the argument to
    /// ConnectionEvents handlers.
    /// </summary>
    public enum ProxyEventArgs
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// Generic event signature used by ConnectionEvents, with the sending proxy and a state value
    /// of type T.
    /// </summary>
    public delegate void ProxyEventHandler<T>(object sender, T args);
}
