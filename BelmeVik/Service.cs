/*
 * Hosts the WCF service behind IService and keeps a static list of connected client callback
 * channels. Connect adds the caller's callback channel and Disconnect removes it. CallClients and
 * the internal Notify methods walk a snapshot of that list, send each open channel the same
 * message and drop channels that are no longer open. Incoming requests are answered directly,
 * handed to ProcessManager or ServiceUtility helpers, or turned into static events (configuration,
 * shutdown, trial timer, licence) that the hosting code subscribes to. Because every call gets a
 * fresh instance, all shared state is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using BelmeVik;

namespace BelmeVik
{
    /// <summary>
    /// PerCall creates a new Service object for each operation, so nothing survives between calls
    /// in instance fields. Multiple lets calls run on several threads at once, which is why Connect
    /// and Disconnect lock the callback list while changing it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, 
        ConcurrencyMode = ConcurrencyMode.Multiple, 
        Namespace = "BelmeVik",
        AutomaticSessionShutdown = true)]

    public class Service : IService
    {

        /// <summary>
        /// Shared by all instances and threads. It holds one callback proxy per connected session,
        /// added by Connect and removed by Disconnect or when a broadcast finds the channel no
        /// longer open.
        /// </summary>
        static List<IServiceCallback> _callbacks = new List<IServiceCallback>();

        #region Events EventHandler

        /// <summary>
        /// Static, so subscribers attach once on the class rather than per instance.
        /// ConfigurationReceived and LicenseInformationChangedEvent are raised with the received
        /// object as sender, not the service.
        /// </summary>
        public static event EventHandler ConfigurationReceived;
        public static event EventHandler ShutdownReceived;
        public static event EventHandler RestartTrialTimerReceived;
        public static event EventHandler LicenseInformationChangedEvent;

        #endregion

        public Service()
        {
        }

        #region IService Members

        /// <summary>
        /// Launches the auto update process in the active console session
        /// </summary>
        public bool ProcessAutoUpdate(string arguments)
        {
            // Returns whatever the launcher reports; the client sees that value because this
            // operation is request-reply.
            return AutoUpdateDLL.LaunchSession.CreateProcessInConsoleSession(arguments);
        }

        public void Connect()
        {
            DebugLogWriter.WriteLog("Connecting to service");
            // The callback proxy belongs to the caller's session, so each connected client
            // contributes one entry.
            IServiceCallback callback = OperationContext.Current.GetCallbackChannel<IServiceCallback>();

            // The lock covers the check and the add together, so two concurrent Connect calls
            // cannot insert the same callback twice. A repeated Connect on the same session leaves
            // the list unchanged.
            lock (_callbacks)
            if (!_callbacks.Contains(callback))
            {
                _callbacks.Add(callback);                                
            }

            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Galsavio Communication Center Connected"));
            DebugLogWriter.WriteLog("Connecting to service - completed");
        }

        public void Disconnect()
        {
            DebugLogWriter.WriteLog("Disconnecting from service");
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Disconnecting Galsavio Communication Center"));
            // Matched by the default equality that List.Contains uses, so only the proxy that
            // Connect added for this session is found.
            IServiceCallback callbackToRemove = OperationContext.Current.GetCallbackChannel<IServiceCallback>();

            lock (_callbacks)
            if (_callbacks.Contains(callbackToRemove))
            {
                _callbacks.Remove(callbackToRemove);            
            }
            else
            {
                // Reached when Connect was never called on this session, or when a broadcast
                // already dropped the channel because it was not open.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Service: Could not find disconnecting callback"));
            }
            DebugLogWriter.WriteLog("Disconnecting from service - completed");
        }

        /// <summary>
        /// Sends text to every connected client. The list is copied with ToList first, because
        /// closed channels are removed from _callbacks inside the loop, and removing from a list
        /// being enumerated would throw. A single client's failure is logged and the loop goes on;
        /// anything thrown outside that per-client handling is logged and rethrown.
        /// </summary>
        public static void CallClients(string text)
        {
            try
            {
                DebugLogWriter.WriteLog("Calling Clients");
                _callbacks.ToList().ForEach(delegate(IServiceCallback callback)
                                    {
                                        // Only Opened channels get the message. Closed, Faulted or
                                        // any other state means the client is gone, so its entry
                                        // is removed instead of called.
                                        if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                                        {
                                            try
                                            {
                                                callback.Notify(text);                                                
                                            }

                                            catch (CommunicationObjectAbortedException e)
                                            {
                                                // Both catch branches log the same way. Catching
                                                // here keeps one failing client from stopping
                                                // delivery to the rest.
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                        }
                                        else
                                        {
                                            _callbacks.Remove(callback);
                                        }                                        
                                    }
                );
                DebugLogWriter.WriteLog("Calling Clients - Completed");
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                // Rethrown after logging so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Uses the same snapshot, state check and removal pattern as CallClients, but carries a
        /// communication event instead of text. The same event object is passed to every open
        /// client.
        /// </summary>
        internal static void NotifyCommunicationEvent(DataContractLibrary.CommunicationEventArgs communicationEventArgs)
        {
            try
            {
                _callbacks.ToList().ForEach(delegate(IServiceCallback callback)
                                    {
                                        if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                                        {
                                            try
                                            {
                                                callback.NotifyCommunicationEvent(communicationEventArgs);
                                            }

                                            catch (CommunicationObjectAbortedException e)
                                            {
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                        }
                                        else
                                        {
                                            _callbacks.Remove(callback);
                                        }                                        
                                    }
                );
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Uses the same broadcast pattern as CallClients. The message carries no data, so clients
        /// only learn that the trial time has run out.
        /// </summary>
        internal static void NotifyTrialTimeExpired()
        {
            try
            {
                _callbacks.ToList().ForEach(delegate(IServiceCallback callback)
                                    {
                                        if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                                        {
                                            try
                                            {
                                                callback.NotifyTrialTimeExpired();
                                            }

                                            catch (CommunicationObjectAbortedException e)
                                            {
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.LogMessage(
                                                    new LogEventArgs(LogLevel.Error, e.Message, e));
                                            }
                                        }
                                        else
                                        {
                                            _callbacks.Remove(callback);
                                        }                                        
                                    }
                );

            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Uses the same broadcast pattern as CallClients and sends the given count to every open
        /// client; zero is sent like any other value.
        /// </summary>
        internal static void NotifyActiveConnectionsChanged(int activeConnections)
        {
            try
            {
                _callbacks.ToList().ForEach(delegate(IServiceCallback callback)
                {
                    if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                    {
                        try
                        {
                            callback.NotifyActiveConnectionsChanged(activeConnections);
                        }

                        catch (CommunicationObjectAbortedException e)
                        {
                            Logger.Instance.LogMessage(
                                new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(
                                new LogEventArgs(LogLevel.Error, e.Message, e));
                        }
                    }
                    else
                    {
                        _callbacks.Remove(callback);
                    }
                }
                );
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, e.Message, e));
                throw;
            }
        }

        /// <summary>
        /// Retrieves current configuration
        /// </summary>
        public DataContractLibrary.ServerConfiguration GetConfig()
        {              
            // CreateServerConfiguration builds the result; the service itself stores no
            // configuration between calls.
            return DataContractLibrary.ServerConfigurationManager.CreateServerConfiguration();
        }

        /// <summary>
        /// Raises the shutdown request for the Galsavio Communication Center process
        /// </summary>
        public void Shutdown()
        {
            DebugLogWriter.WriteLog("Shutdown Received");
            // With no subscriber the request is dropped, and the client cannot tell, since
            // Shutdown is one-way.
            if (ShutdownReceived != null)
            {
                ShutdownReceived(this, EventArgs.Empty);                                
            }
        }

        /// <summary>
        /// Restarts the trial timer
        /// </summary>
        public void RestartTrialTimer()
        {
            // As with Shutdown, nothing happens if no handler is attached.
            if (RestartTrialTimerReceived != null)
            {
                RestartTrialTimerReceived(this, EventArgs.Empty);
            }            
        }

        /// <summary>
        /// Attempts to change the current configuration
        /// </summary>
        public bool SetConfig(DataContractLibrary.ServerConfiguration config, bool restartRequired)
        {
            DebugLogWriter.WriteLog("SetConfig");
            // Checked before validation: a configuration whose CommunicationType is exactly "USB"
            // is refused with false and a warning, whatever its other values. The comparison is
            // case-sensitive, so "usb" goes on to validation.
            if (config.CommunicationType == "USB")
            {
                DebugLogWriter.WriteLog("SetConfig - USB");
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warn, "Service: Service does not support Direct Connection"));
                return false;
            }

            bool configValid = false;

            try
            {

                DebugLogWriter.WriteLog("SetConfig Validating Config");
                // Both flags are passed as false; the result alone decides whether the event below
                // is raised.
                configValid = DataContractLibrary.ServerConfigurationManager.ValidateConfig(config, false, false);                
                DebugLogWriter.WriteLog("SetConfig Validating Config - Completed");
            }
            catch (Exception ex)
            {
                // Any validation exception ends the call with false, so the client gets a plain
                // refusal rather than a fault.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, "Service: Could not validate config  -  " + ex.Message, ex));                
                return false;
            }


            if (!configValid)
            {
                return false;
            }            

            DebugLogWriter.WriteLog("SetConfig Raising Config received");
            // Raised only after validation succeeds, with the config as sender, so handlers read
            // the new settings by casting sender. A valid non-USB config reaches here and the
            // method returns true; an invalid one has already returned false, and no event fires.
            ConfigurationReceived(config, EventArgs.Empty);
            DebugLogWriter.WriteLog("SetConfig Raising Config received - Completed");
            return true;
        }

        public void LicenseInformationChanged(UserActivationInfo info)
        {
            DebugLogWriter.WriteLog("LicenseInfo Changed Event");
            if (LicenseInformationChangedEvent != null)
            {
                // The licence info object is the sender; the EventArgs carries nothing.
                LicenseInformationChangedEvent(info, EventArgs.Empty);
            }
        }

        /// <summary>
        ///    Installs or uninstalls the specified service plugin
        /// </summary>
        /// <param name="path"></param>
        /// <param name="serviceControllerName"></param>
        /// <param name="installPlugin"></param>
        public bool HandleUninstallInstallServicePlugin(string path, string serviceControllerName, bool installPlugin)
        {
            // Both arguments are required, and a null or empty value throws before any install or
            // uninstall work starts. Because this operation is request-reply, the exception
            // reaches the client as a fault.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("The specified Path was not defined");
            }

            if (string.IsNullOrEmpty(serviceControllerName))
            {
                throw new ArgumentNullException("The specified Service Controller Name was not defined");
            }


            // true installs and false uninstalls. Both helpers judge success by checking
            // afterwards whether the service exists.
            if (installPlugin)
            {
               return HandleInstallServicePlugin(path, serviceControllerName);
            }

            return HandleUninstallServicePlugin(path, serviceControllerName);
            
        }

        /// <summary>
        /// Adds the specified Path to the Windows Firewall exceptions list
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        private void AddToFirewall(string path, string name)
        {
            DebugLogWriter.WriteLog("Adding to firewall");
            WinXPSP2FireWall firewall = new WinXPSP2FireWall();
            // Initialize is called before any query or change on the firewall object.
            firewall.Initialize();
            bool isAppEnabled = false;
            // isAppEnabled starts false and is set through the ref argument. The path is added
            // only when it is not already enabled, so installing the same plugin twice adds one
            // entry.
            firewall.IsAppEnabled(path, ref isAppEnabled);
            if (!isAppEnabled)
            {
                firewall.AddApplication(path, name);
            }
            DebugLogWriter.WriteLog("Adding to firewall - Completed");
        }

        /// <summary>
        ///  Removes the specified Path from the Windows Firewall exceptions list
        /// </summary>
        /// <param name="path"></param>
        private void RemoveFromFirewall(string path)
        {
            DebugLogWriter.WriteLog("Removing from firewall");
            WinXPSP2FireWall firewall = new WinXPSP2FireWall();
            firewall.Initialize();
            // Removal is attempted without first checking whether the path is listed. Any
            // exception goes to the caller, which logs it.
            firewall.RemoveApplication(path);
            DebugLogWriter.WriteLog("Removing from firewall - Completed");
        }

        private bool HandleInstallServicePlugin(string path, string serviceControllerName)
        {
            DebugLogWriter.WriteLog("Installing Service Plugin");
            // Success is not taken from InstallService; it is judged afterwards by whether a
            // service with this name exists.
            ServiceUtility.InstallService(path, serviceControllerName);
            bool installed = ServiceUtility.VerifyServiceExist(serviceControllerName);
            if (installed)
            {
                try
                {
                    // A firewall failure is logged but does not stop the install: the service is
                    // still started and true is returned.
                    AddToFirewall(path, serviceControllerName);
                }
                catch (Exception ex)
                {
                    // error adding to firewall
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));                        
                }
                                            
                // Started only when the service exists; otherwise nothing is started and false is
                // returned.
                ServiceUtility.StartService(serviceControllerName);

                DebugLogWriter.WriteLog("Installing Service Plugin - Done (true)");
                return true;
            }
            DebugLogWriter.WriteLog("Installing Service Plugin - Done (false)");
            return false;
        }

        private bool HandleUninstallServicePlugin(string path, string serviceControllerName)
        {
            // Works the opposite way to the install path: true means no service with this name
            // exists after the uninstall attempt.
            ServiceUtility.UninstallService(path, serviceControllerName);
            bool doesServiceStillExist = ServiceUtility.VerifyServiceExist(serviceControllerName);

            if (!doesServiceStillExist)
            {
                try
                {
                    // Firewall removal runs only once the service is gone. Its errors are logged
                    // and do not change the true result.
                    RemoveFromFirewall(path);
                }
                catch (Exception ex)
                {
                    // error removing from firewall
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                }
                return true;
            }

            // The service still exists, so its firewall entry is left in place.
            return false;
        }

        public Dictionary<string, List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction>> GetRegisteredRunProcessListeners()
        {
            DebugLogWriter.WriteLog("Retriving process listeners");
            Dictionary<string, List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction>> returnValue = new Dictionary<string, List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction>>();
            
            // Iterates a copy of the attached listeners and keys the result by ListenerName,
            // putting each Actions list in as it is. Two listeners with the same name make
            // Dictionary.Add throw ArgumentException, which fails the whole call.
            ProcessManager.Instance.AttachedProcessListeners.ToList().ForEach(x => returnValue.Add(x.Value.ListenerName, x.Value.Actions));

            DebugLogWriter.WriteLog("Retriving process listeners - completed");
            return returnValue;
        }        

        public bool HandleRunProcess(string processListenerTypeString, DataContractLibrary.ServerConfiguration settings, string importParameterValue, string exportParameterValue)
        {
            DebugLogWriter.WriteLog("Running process");
            // Enum.Parse is case-sensitive here. It throws ArgumentException when the string names
            // no ProcessListenerType member and ArgumentNullException when it is null; a numeric
            // string is accepted as the underlying value.
            Galsavio.Communication.Center.Core.Process.ProcessListenerType processListenerType = (Galsavio.Communication.Center.Core.Process.ProcessListenerType)Enum.Parse(typeof(Galsavio.Communication.Center.Core.Process.ProcessListenerType), processListenerTypeString);
            ProcessManager.Instance.HandleRunProcess(processListenerType, settings, importParameterValue, exportParameterValue);
            DebugLogWriter.WriteLog("Running process - completed");
            // Always true once HandleRunProcess returns; failures reach the client only as
            // exceptions.
            return true;
        }

        public void KillRunningProcess()
        {            
            // One-way, so the client gets no confirmation that a process was running or was
            // stopped.
            ProcessManager.Instance.KillRunningProcess();
        }

        public void HandleAutoStart(string path, bool enabled)
        {
            // Passes path and flag on unchanged. The call is one-way, so errors are not returned
            // to the client.
            AutoStart.SetAutostart(path, enabled);
        }
        #endregion

        #region IService Members


        /// <summary>
        /// When starting, the name "BelmeVik" is ignored and services that do not exist are skipped
        /// without notice. When stopping, "BelmeVik" first raises ShutdownReceived, and then
        /// StopService is called for every name, that one included.
        /// </summary>
        public void StartStopService(string serviceControllerName, bool startService)
        {
            DebugLogWriter.WriteLog("Start/Stop service: " + startService);
            if (startService)
            {
                // A start request for "BelmeVik" returns at once without doing anything.
                if (serviceControllerName == "BelmeVik")
                    return;

                // Existence is checked first, so a start request for a service that is not
                // installed does nothing.
                if (ServiceUtility.VerifyServiceExist(serviceControllerName))
                {               
                    ServiceUtility.StartService(serviceControllerName);
                }
            }
            else
            {
                if (serviceControllerName == "BelmeVik")
                {
                    // Handlers see the shutdown before the stop request below is issued.
                    ShutdownReceived(this, EventArgs.Empty);
                }
                
                // Reached for every stop request, whether or not the service exists.
                ServiceUtility.StopService(serviceControllerName);
            }
        }

        /// <summary>
        /// Does no work; a true reply shows that the request reached the host and the answer came
        /// back.
        /// </summary>
        public bool StillAlive()
        {
            return true;
        }

        public void RefreshRegisteredGalsavioClients()
        {
            // Passes the request to the static refresh routine. The call is one-way, so the client
            // does not wait for it.
            Galsavio.Communication.Center.License.HandleClientSerialNumbers.RefreshRegisteredGalsavioClients();
        }

        #endregion
    }
}
