using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.SerialEngine;

namespace Galsavio.Communication.Center.Proxy
{
    /// <summary>
    /// Client channel of the IService contract; the calls ProxySingleton makes go straight to the channel.
    /// </summary>
    public class ServiceProxy : DuplexClientBase<IService>
    {
        public ServiceProxy(InstanceContext callbackInstance, Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
        }

        public IAsyncResult BeginConnect(AsyncCallback callback, object asyncState) { return Channel.BeginConnect(callback, asyncState); }
        public void EndConnect(IAsyncResult result) { Channel.EndConnect(result); }

        public void Disconnect() { Channel.Disconnect(); }

        public IAsyncResult BeginGetConfig(AsyncCallback callback, object asyncState) { return Channel.BeginGetConfig(callback, asyncState); }
        public ServerConfiguration EndGetConfig(IAsyncResult result) { return Channel.EndGetConfig(result); }

        public bool SetConfig(ServerConfiguration config, bool restartRequired) { return Channel.SetConfig(config, restartRequired); }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object asyncState) { return Channel.BeginShutdown(callback, asyncState); }
        public void EndShutdown(IAsyncResult result) { Channel.EndShutdown(result); }

        public IAsyncResult BeginRestartTrialTimer(AsyncCallback callback, object asyncState) { return Channel.BeginRestartTrialTimer(callback, asyncState); }
        public void EndRestartTrialTimer(IAsyncResult result) { Channel.EndRestartTrialTimer(result); }

        public IAsyncResult BeginProcessAutoUpdate(string arguments, AsyncCallback callback, object asyncState) { return Channel.BeginProcessAutoUpdate(arguments, callback, asyncState); }
        public bool EndProcessAutoUpdate(IAsyncResult result) { return Channel.EndProcessAutoUpdate(result); }

        public IAsyncResult BeginLicenseInformationChanged(UserActivationInfo info, AsyncCallback callback, object asyncState) { return Channel.BeginLicenseInformationChanged(info, callback, asyncState); }
        public void EndLicenseInformationChanged(IAsyncResult result) { Channel.EndLicenseInformationChanged(result); }

        public IAsyncResult BeginHandleUninstallInstallServicePlugin(string path, string serviceControllerName, bool installPlugin, AsyncCallback callback, object asyncState) { return Channel.BeginHandleUninstallInstallServicePlugin(path, serviceControllerName, installPlugin, callback, asyncState); }
        public bool EndHandleUninstallInstallServicePlugin(IAsyncResult result) { return Channel.EndHandleUninstallInstallServicePlugin(result); }

        public IAsyncResult BeginHandleAutoStart(string path, bool enabled, AsyncCallback callback, object asyncState) { return Channel.BeginHandleAutoStart(path, enabled, callback, asyncState); }
        public void EndHandleAutoStart(IAsyncResult result) { Channel.EndHandleAutoStart(result); }

        public IAsyncResult BeginStartStopService(string serviceControllerName, bool startService, AsyncCallback callback, object asyncState) { return Channel.BeginStartStopService(serviceControllerName, startService, callback, asyncState); }
        public void EndStartStopService(IAsyncResult result) { Channel.EndStartStopService(result); }

        public IAsyncResult BeginGetRegisteredRunProcessListeners(AsyncCallback callback, object asyncState) { return Channel.BeginGetRegisteredRunProcessListeners(callback, asyncState); }
        public Dictionary<string, List<ProcessListenerAction>> EndGetRegisteredRunProcessListeners(IAsyncResult result) { return Channel.EndGetRegisteredRunProcessListeners(result); }

        public IAsyncResult BeginRefreshRegisteredGalsavioClients(AsyncCallback callback, object asyncState) { return Channel.BeginRefreshRegisteredGalsavioClients(callback, asyncState); }
        public void EndRefreshRegisteredGalsavioClients(IAsyncResult result) { Channel.EndRefreshRegisteredGalsavioClients(result); }

        public bool HandleRunProcess(string processListenerTypeString, ServerConfiguration settings, string importParameterValue, string exportParameterValue) { return Channel.HandleRunProcess(processListenerTypeString, settings, importParameterValue, exportParameterValue); }

        public bool StillAlive() { return Channel.StillAlive(); }
    }
}
