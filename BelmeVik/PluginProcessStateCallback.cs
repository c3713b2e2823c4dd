/*
 * Wraps a plugin's WCF callback channel as a process-run listener and forwards the before, between
 * and after notifications of a run to it. Each forward first checks the channel. If the channel is
 * not Opened and a service name is set, the named Windows service is restarted. The check then
 * polls the listener registered under ListenerName in ProcessManager and takes its callback once
 * that callback's channel is open. If no service name is set, no check is made and the call goes
 * straight to the current callback. The constructor casts the callback to ICommunicationObject,
 * and a Faulted event is only logged.
 */
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Utility;
using System;
using System.Collections.Generic;

namespace BelmeVik
{
    public sealed class PluginProcessStateCallback : Galsavio.Communication.Center.Core.Process.RunProcessObserver.IRunProcessListener
    {
        /// <summary>
        /// May be replaced in VerifyIsConnected by another listener's callback; the Faulted handler
        /// stays attached to the channel given to the constructor.
        /// </summary>
        public IPluginServiceCallback Callback { get; private set; }
        private string _listenerName;
        /// <summary>
        /// Name of the Windows service to restart; when it is null or empty, VerifyIsConnected
        /// never restarts anything.
        /// </summary>
        public string ServiceControllerName { get; set; }

        public PluginProcessStateCallback(List<ProcessListenerAction> actions, IPluginServiceCallback callback)
        {
            this.Actions = actions;
            Callback = callback;
            ((System.ServiceModel.ICommunicationObject)Callback).Faulted += PluginProcessStateCallback_Faulted;
        }

        private void PluginProcessStateCallback_Faulted(object sender, EventArgs e)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "Plugin Process Callback - The specified plugin: " + (ServiceControllerName ?? _listenerName) + " is faulted"));
        }

        private void VerifyIsConnected()
        {
            // Any channel state other than Opened starts the restart, for example Created, Faulted
            // or Closed.
            if (((System.ServiceModel.ICommunicationObject)Callback).State != System.ServiceModel.CommunicationState.Opened && !string.IsNullOrEmpty(ServiceControllerName))
            {
                try
                {
                    var status = ServiceUtility.ServiceStatus(ServiceControllerName);
                    // A stop is requested only for a service that is not already stopped; a start
                    // follows in both cases.
                    if (status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        ServiceUtility.StopService(ServiceControllerName);
                    }
                    ServiceUtility.StartService(ServiceControllerName);

                    // Checks up to five times, with four one-second waits between checks, before
                    // it gives up on the fifth pass.
                    for (int i = 0; i < 5; i++)
                    {
                        // The cast gives null when the registered object is another type, and
                        // reading its Callback then throws into the catch below.
                        var attachedObject = ProcessManager.Instance.AttachedProcessListeners[this.ListenerName] as PluginProcessStateCallback;
                        if (((System.ServiceModel.ICommunicationObject)attachedObject.Callback).State == System.ServiceModel.CommunicationState.Opened)
                        {
                            // On success the method returns before the log and throw that follow
                            // the catch.
                            this.Callback = attachedObject.Callback;
                            return;
                        }

                        if (i == 4)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "Plugin Process Callback - The specified plugin: " + _listenerName + " is not connected. Please restart the service to continue"));
                            throw new InvalidOperationException("The specified plugin: " + _listenerName + " is not connected. Please restart the service to continue");
                        }

                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "It was not possible to  Process Callback - The specified plugin: " + _listenerName + " is not connected. Please restart the service to continue"));
                }
                // Reached after any failure in the try, including the throw on the fifth pass, so
                // the caller receives InvalidOperationException and the notification is not
                // forwarded.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "Plugin Process Callback - The specified plugin: " + _listenerName + " is not connected. Please restart the service to continue"));
                throw new InvalidOperationException("The specified plugin: " + _listenerName + " is not connected. Please restart the service to continue");
            }
        }

        public void OnRunProcessBefore(ProcessListenerAction actionToRun, string parameter)
        {
            //Verify whether the channel is alive /otherwise restart the service.
            VerifyIsConnected();
            Callback.OnRunProcessBefore(actionToRun, parameter);
        }

        public void OnRunProcessBetween(ProcessListenerAction actionToRun, string parameter)
        {
            //Verify whether the channel is alive /otherwise restart the service.
            VerifyIsConnected();
            Callback.OnRunProcessBetween(actionToRun, parameter);
        }

        public void OnRunProcessAfter(ProcessListenerAction actionToRun, string parameter)
        {
            //Verify whether the channel is alive /otherwise restart the service.
            VerifyIsConnected();
            Callback.OnRunProcessAfter(actionToRun, parameter);
        }

        public string ListenerName
        {
            get { return _listenerName; }
            set { _listenerName = value; }
        }

        /// <summary>
        /// Set from the constructor's list; this class does not read it itself.
        /// </summary>
        public List<ProcessListenerAction> Actions { get; set; }
    }

}
