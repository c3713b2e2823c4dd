/*
 * Runs a duplex WCF plugin service that keeps plugin callback channels, keyed by plugin name, plus
 * the process listeners those plugins attached. Both collections are static, so every per-session
 * instance shares them, and each access locks the collection itself. Connect records the caller's
 * channel and CallClients later pushes text to every open channel. The other calls find the caller
 * by comparing its current callback channel with the stored values. Listener attach wraps the
 * caller's actions and channel for ProcessManager, and detach, completion and error calls are
 * passed on to it.
 */
namespace BelmeVik
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Galsavio.Communication.Center.Utility;
    using Galsavio.Communication.Center.Core.Process;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Security;
 
    /// <summary>
    /// Represents Galsavio Communication Center Plugin Service
    /// </summary>
    [ServiceBehavior(
              InstanceContextMode = InstanceContextMode.PerSession,
              ConcurrencyMode = ConcurrencyMode.Multiple,
              Namespace = "Galsavio.Communication.Center.Plugin.PluginService",
              AutomaticSessionShutdown = true
    )]
    public class PluginService : IPluginService
    {
        /// <summary>
        /// Keeps track of callbacks made from Plugin
        /// </summary>
        static Dictionary<string, IPluginServiceCallback> _callbacks = new Dictionary<string, IPluginServiceCallback>();
        /// <summary>
        /// Keeps track of process listeners registered from Plugin
        /// </summary>
        static List<PluginProcessStateCallback> _registeredListeners = new List<PluginProcessStateCallback>();

        #region Service
        /// <summary>
        /// Initializes a new instance of PluginService
        /// </summary>
        public PluginService()
        {
        }
        #endregion

        /// <summary>
        /// Connect Plugin to Galsavio Communication Center Plugin Service
        /// </summary>
        public void Connect(string pluginName)
        {
            DebugLogWriter.WriteLog("PluginService Connecting.." );

            // Later lookups in Disconnect and the listener methods find this plugin by comparing
            // the channel they get in their own call with the value stored here.
            IPluginServiceCallback callback = OperationContext.Current.GetCallbackChannel<IPluginServiceCallback>();
            lock (_callbacks)
            {
                // Connecting again under an existing name replaces the older channel, so the last
                // connect wins; one channel connected under two names is stored twice.
                if (!_callbacks.ContainsKey(pluginName)) _callbacks.Add(pluginName, callback);
                else _callbacks[pluginName] = callback;
            }
            
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Plugin Connected: " + pluginName, null));

            DebugLogWriter.WriteLog("PluginService connected");
        }

        /// <summary>
        /// Disconnect Plugin from Galsavio Communication Center Plugin Service
        /// </summary>
        public void Disconnect()
        {
            DebugLogWriter.WriteLog("PluginService disconnecting.." );

            IPluginServiceCallback callback = OperationContext.Current.GetCallbackChannel<IPluginServiceCallback>();
            lock (_callbacks)
            {
                if (_callbacks.ContainsValue(callback))
                {
                    // Reverse lookup by value: if one channel was registered under several names,
                    // only the first match is removed.
                    string name = _callbacks.FirstOrDefault(x => x.Value == callback).Key;
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Service: Disconnecting Plugin: " + name, null));
                    _callbacks.Remove(name);
                }
                else
                {
                    // A caller that never connected only produces a warning; nothing is removed.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Service: Could not find disconnecting callback", null));
                }
            }

            DebugLogWriter.WriteLog("PluginService disconnected");
        }



        /// <summary>
        /// Notify connected plugins with text
        /// </summary>
        /// <param name="text">Text to send to the plugins</param>
        public static void CallClients(string text)
        {
            try
            {   
                List<KeyValuePair<string, IPluginServiceCallback>> callbacks;
                // Copying under the lock lets the broadcast run outside it, so slow remote calls
                // do not hold the lock, and the removal at the bottom can edit the dictionary
                // while this copy is being walked.
                lock (_callbacks) callbacks = _callbacks.ToList();
                callbacks.ForEach(x =>
                {
                    // Channels in any state other than Opened, for example Faulted or Closed, are
                    // dropped from the registry instead of being notified.
                    if (((ICommunicationObject)x.Value).State == CommunicationState.Opened)
                    {
                        // A failure on one plugin is logged and swallowed, so the remaining
                        // plugins are still notified; a channel that threw but is still Opened
                        // stays registered.
                        try
                        {
                            x.Value.Notify(text);
                        }
                        catch (CommunicationObjectAbortedException e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "PluginService Error " + e.Message, e));
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "PluginService Error " + e.Message, e));
                        }
                    }
                    else
                    {
                        lock (_callbacks) _callbacks.Remove(x.Key);
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "PluginService Error " + e.Message, e));
                // Reached only by errors outside the per-plugin handler, such as the cast to
                // ICommunicationObject failing. These are logged and then passed on to the caller.
                throw;
            }
        }




        #region ProcessManager

        /// <summary>
        /// Start or Stop the ServiceController messages from Plugin
        /// </summary>
        public void StartStopService(string serviceControllerName, bool startService)
        {
            DebugLogWriter.WriteLog("PluginService Start/Stop service: " + startService);

            if (startService)
            {
                // The name BelmeVik is refused in both branches, so a start or stop request for it
                // returns without doing anything.
                if (serviceControllerName == "BelmeVik") return;
                // Start runs only for a service whose existence is verified, while the stop branch
                // below calls StopService with no such check.
                if (ServiceUtility.VerifyServiceExist(serviceControllerName))
                {
                    ServiceUtility.StartService(serviceControllerName);
                }
            }
            else
            {
                if ( serviceControllerName == "BelmeVik") return;
                ServiceUtility.StopService(serviceControllerName);
            }
        }



        /// <summary>
        /// Attach Process (before) listener actions from Plugin
        /// </summary>
        public void AttachRunProcessProcessListener(List<ProcessListenerAction> actions)
        {
            // Passes a null service controller name, so the listener carries no
            // ServiceControllerName.
            AttachRunProcessProcessListenerWithServiceName(actions, null);
        }


        /// <summary>
        /// Attach Process (before) listener actions from Plugin with ServiceName
        /// </summary>
        public void AttachRunProcessProcessListenerWithServiceName(List<ProcessListenerAction> actions, string serviceControllerName)
        {
            DebugLogWriter.WriteLog("PluginService Attaching run process before.");

            IPluginServiceCallback callback = OperationContext.Current.GetCallbackChannel<IPluginServiceCallback>();

            // Stays empty when the caller never called Connect, and the listener is still
            // registered with an empty ListenerName.
            string name = "";
            lock (_callbacks)
            {
                if (_callbacks.ContainsValue(callback))
                {
                    name = _callbacks.First(x => x.Value == callback).Key;
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Registering Run Process Before: " + name, null));
                }
            }

            var pluginProcessStateCallback = new PluginProcessStateCallback(actions, callback) { ListenerName = name, ServiceControllerName = serviceControllerName };
            // The same instance is kept here and handed to ProcessManager, so Detach can find it
            // by channel and pass ProcessManager the exact object it was given.
            lock (_registeredListeners) _registeredListeners.Add(pluginProcessStateCallback);
            ProcessManager.Instance.AttachRunProcessProcessListener(pluginProcessStateCallback);
            DebugLogWriter.WriteLog("PluginService Attaching run process before - completed.");
        }


        /// <summary>
        /// Detach Process (before) listener action execution from Plugin
        /// </summary>
        public void DetachRunProcessProcessListener()
        {
            IPluginServiceCallback callback = OperationContext.Current.GetCallbackChannel<IPluginServiceCallback>();
            PluginProcessStateCallback state;
            // Find returns the earliest listener attached by this channel. A plugin that attached
            // twice needs two detach calls, and each one removes one listener in attach order.
            lock (_registeredListeners) state = _registeredListeners.Find(x => x.Callback == callback);
            if (state != null)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Unregister Run Process before: " + state.ListenerName, null));
                ProcessManager.Instance.DetachRunProcessProcessListener(state);
                lock (_registeredListeners) _registeredListeners.Remove(state);
            }
            else
            {
                // Nothing was attached for this channel, so the only effect is a log line, written
                // only when the channel is a known connected plugin.
                lock (_callbacks)
                {
                    if (_callbacks.ContainsValue(callback))
                    {
                        string name = _callbacks.First(x => x.Value == callback).Key;
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Could not Unregister Run Process before: " + name, null));
                    }
                }
            }
        }


        /// <summary>
        /// Run Process completed from Plugin
        /// </summary>
        public void OnRunProcessCompleted()
        {
            // The caller is not identified, so any connected plugin's completion report goes
            // straight to ProcessManager.
            ProcessManager.Instance.OnRunProcessCompleted();
        }


        /// <summary>
        /// Run Process error from Plugin
        /// </summary>
        /// <param name="error"></param>
        public void OnRunProcessError(string error)
        {
            // As with completion, the error text is forwarded whatever plugin sends it.
            ProcessManager.Instance.OnRunProcessError(error);
        }
        #endregion


        /// <summary>
        /// Check if the Service is still alive
        /// </summary>
        public bool StillAlive()
        {
            // Never returns false: any reply shows the service answered the call.
            return true;
        }
    }

}
