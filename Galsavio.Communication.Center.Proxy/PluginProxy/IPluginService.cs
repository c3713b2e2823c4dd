namespace Galsavio.Communication.Center.Proxy.PluginProxy {
    using System.ServiceModel;
    using System.Collections.Generic;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="IPluginService", CallbackContract=typeof(IPluginServiceCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IPluginService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPluginService/Connect", ReplyAction="http://tempuri.org/IPluginService/ConnectResponse")]
        void Connect(string pluginName);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IPluginService/Connect", ReplyAction="http://tempuri.org/IPluginService/ConnectResponse")]
        System.IAsyncResult BeginConnect(string pluginName, System.AsyncCallback callback, object asyncState);
        
        void EndConnect(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, IsTerminating=true, Action="http://tempuri.org/IPluginService/Disconnect")]
        void Disconnect();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsOneWay=true, IsTerminating=true, Action="http://tempuri.org/IPluginService/Disconnect")]
        System.IAsyncResult BeginDisconnect(System.AsyncCallback callback, object asyncState);
        
        void EndDisconnect(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/StartStopService")]
        void StartStopService(string serviceControllerName, bool startService);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/StartStopService")]
        System.IAsyncResult BeginStartStopService(string serviceControllerName, bool startService, System.AsyncCallback callback, object asyncState);
        
        void EndStartStopService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/AttachRunProcessProcessListener")]
        void AttachRunProcessProcessListener(System.Collections.Generic.List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/AttachRunProcessProcessListener")]
        System.IAsyncResult BeginAttachRunProcessProcessListener(System.Collections.Generic.List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions, System.AsyncCallback callback, object asyncState);
        
        void EndAttachRunProcessProcessListener(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/AttachRunProcessProcessListenerWithServiceName")]
        void AttachRunProcessProcessListenerWithServiceName(System.Collections.Generic.List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions, string serviceControllerName);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/AttachRunProcessProcessListenerWithServiceName")]
        System.IAsyncResult BeginAttachRunProcessProcessListenerWithServiceName(System.Collections.Generic.List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions, string serviceControllerName, System.AsyncCallback callback, object asyncState);
        
        void EndAttachRunProcessProcessListenerWithServiceName(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/DetachRunProcessProcessListener")]
        void DetachRunProcessProcessListener();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/DetachRunProcessProcessListener")]
        System.IAsyncResult BeginDetachRunProcessProcessListener(System.AsyncCallback callback, object asyncState);
        
        void EndDetachRunProcessProcessListener(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessCompleted")]
        void OnRunProcessCompleted();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessCompleted")]
        System.IAsyncResult BeginOnRunProcessCompleted(System.AsyncCallback callback, object asyncState);
        
        void EndOnRunProcessCompleted(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessError")]
        void OnRunProcessError(string error);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessError")]
        System.IAsyncResult BeginOnRunProcessError(string error, System.AsyncCallback callback, object asyncState);
        
        void EndOnRunProcessError(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsTerminating=false, IsInitiating=false, IsOneWay=false, Action="http://tempuri.org/IPluginService/StillAlive")]
        bool StillAlive();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, IsTerminating=false, IsInitiating=false, IsOneWay=false, Action="http://tempuri.org/IPluginService/StillAlive")]
        System.IAsyncResult BeginStillAlive(System.AsyncCallback callback, object asyncState);
        
        bool EndStillAlive(System.IAsyncResult result);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface IPluginServiceCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IPluginService/Notify")]
        void Notify(string text);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessBefore")]
        void OnRunProcessBefore(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessBetween")]
        void OnRunProcessBetween(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IPluginService/OnRunProcessAfter")]
        void OnRunProcessAfter(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);
    }
}
