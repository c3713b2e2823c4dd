namespace Galsavio.Communication.Center.Proxy.PluginProxy
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using Galsavio.Communication.Center.Core.Process;

    /// <summary>
    /// Client channel of the IPluginService contract; the calls PluginProxy makes go straight to the channel.
    /// </summary>
    public class PluginServiceProxy : DuplexClientBase<IPluginService>
    {
        public PluginServiceProxy(InstanceContext callbackInstance, Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
        }

        public void Connect(string pluginName) { Channel.Connect(pluginName); }

        public void Disconnect() { Channel.Disconnect(); }

        public IAsyncResult BeginStartStopService(string serviceControllerName, bool startService, AsyncCallback callback, object asyncState) { return Channel.BeginStartStopService(serviceControllerName, startService, callback, asyncState); }
        public void EndStartStopService(IAsyncResult result) { Channel.EndStartStopService(result); }

        public void AttachRunProcessProcessListener(List<ProcessListenerAction> actions) { Channel.AttachRunProcessProcessListener(actions); }

        public void AttachRunProcessProcessListenerWithServiceName(List<ProcessListenerAction> actions, string serviceControllerName) { Channel.AttachRunProcessProcessListenerWithServiceName(actions, serviceControllerName); }

        public void DetachRunProcessProcessListener() { Channel.DetachRunProcessProcessListener(); }

        public IAsyncResult BeginOnRunProcessCompleted(AsyncCallback callback, object asyncState) { return Channel.BeginOnRunProcessCompleted(callback, asyncState); }
        public void EndOnRunProcessCompleted(IAsyncResult result) { Channel.EndOnRunProcessCompleted(result); }

        public IAsyncResult BeginOnRunProcessError(string error, AsyncCallback callback, object asyncState) { return Channel.BeginOnRunProcessError(error, callback, asyncState); }
        public void EndOnRunProcessError(IAsyncResult result) { Channel.EndOnRunProcessError(result); }

        public bool StillAlive() { return Channel.StillAlive(); }
    }
}
