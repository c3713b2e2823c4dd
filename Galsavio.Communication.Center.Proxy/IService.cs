using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ServiceModel;
using Galsavio.Communication.Center.SerialEngine;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.Process;

namespace Galsavio.Communication.Center.Proxy
{
    [ServiceContract(ConfigurationName = "IService", CallbackContract = typeof(IServiceCallback), SessionMode = SessionMode.Required)]
    [GeneratedCode("System.ServiceModel", "3.0.0.0")]
    public interface IService
    {
        [OperationContract(Action = "http://tempuri.org/IService/Connect", ReplyAction = "http://tempuri.org/IService/ConnectResponse")]
        void Connect();

        [OperationContract(AsyncPattern = true, Action = "http://tempuri.org/IService/Connect", ReplyAction = "http://tempuri.org/IService/ConnectResponse")]
        IAsyncResult BeginConnect(AsyncCallback callback, Object asyncState);

        void EndConnect(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = true, Action = "http://tempuri.org/IService/Disconnect")]
        void Disconnect();

        [OperationContract(IsOneWay = true, IsTerminating = true, AsyncPattern = true, Action = "http://tempuri.org/IService/Disconnect")]
        IAsyncResult BeginDisconnect(AsyncCallback callback, Object asyncState);

        void EndDisconnect(IAsyncResult result);

        [OperationContract(IsInitiating = false, Action = "http://tempuri.org/IService/GetConfig", ReplyAction = "http://tempuri.org/IService/GetConfigResponse")]
        ServerConfiguration GetConfig();

        [OperationContract(IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/GetConfig", ReplyAction = "http://tempuri.org/IService/GetConfigResponse")]
        IAsyncResult BeginGetConfig(AsyncCallback callback, Object asyncState);

        ServerConfiguration EndGetConfig(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsInitiating = false, Action = "http://tempuri.org/IService/SetConfig")]
        bool SetConfig(ServerConfiguration config, bool restartRequired);

        [OperationContract(IsOneWay = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/SetConfig")]
        IAsyncResult BeginSetConfig(ServerConfiguration config, bool restartRequired, AsyncCallback callback, Object asyncState);

        bool EndSetConfig(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/Shutdown")]
        void Shutdown();

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/Shutdown")]
        IAsyncResult BeginShutdown(AsyncCallback callback, Object asyncState);

        void EndShutdown(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/RestartTrialTimer")]
        void RestartTrialTimer();

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/RestartTrialTimer")]
        IAsyncResult BeginRestartTrialTimer(AsyncCallback callback, Object asyncState);

        void EndRestartTrialTimer(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/ProcessAutoUpdate")]
        bool ProcessAutoUpdate(string arguments);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/ProcessAutoUpdate")]
        IAsyncResult BeginProcessAutoUpdate(string arguments, AsyncCallback callback, Object asyncState);

        bool EndProcessAutoUpdate(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/LicenseInformationChanged")]
        void LicenseInformationChanged(UserActivationInfo info);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/LicenseInformationChanged")]
        IAsyncResult BeginLicenseInformationChanged(UserActivationInfo info, AsyncCallback callback, Object asyncState);

        void EndLicenseInformationChanged(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/HandleUninstallInstallServicePlugin")]
        bool HandleUninstallInstallServicePlugin(string path, string serviceControllerName, bool installPlugin);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/HandleUninstallInstallServicePlugin")]
        IAsyncResult BeginHandleUninstallInstallServicePlugin(string path, string serviceControllerName, bool installPlugin, AsyncCallback callback, Object asyncState);

        bool EndHandleUninstallInstallServicePlugin(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/HandleAutoStart")]
        void HandleAutoStart(string path, bool enabled);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/HandleAutoStart")]
        IAsyncResult BeginHandleAutoStart(string path, bool enabled, AsyncCallback callback, Object asyncState);

        void EndHandleAutoStart(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/StartStopService")]
        void StartStopService(string serviceControllerName, bool startService);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/StartStopService")]
        IAsyncResult BeginStartStopService(string serviceControllerName, bool startService, AsyncCallback callback, Object asyncState);

        void EndStartStopService(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/GetRegisteredRunProcessListeners")]
        Dictionary<string, List<ProcessListenerAction>> GetRegisteredRunProcessListeners();

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/GetRegisteredRunProcessListeners")]
        IAsyncResult BeginGetRegisteredRunProcessListeners(AsyncCallback callback, object asyncState);

        Dictionary<string, List<ProcessListenerAction>> EndGetRegisteredRunProcessListeners(IAsyncResult result);

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/KillRunningProcess")]
        void KillRunningProcess();

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/RefreshRegisteredGalsavioClients")]
        void RefreshRegisteredGalsavioClients();

        [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/RefreshRegisteredGalsavioClients")]
        IAsyncResult BeginRefreshRegisteredGalsavioClients(AsyncCallback callback, object asyncState);

        void EndRefreshRegisteredGalsavioClients(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/HandleRunProcess")]
        bool HandleRunProcess(string processListenerTypeString, ServerConfiguration settings, string importParameterValue, string exportParameterValue);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/HandleRunProcess")]
        IAsyncResult BeginHandleRunProcess(string processListenerTypeString, ServerConfiguration settings, string importParameterValue, string exportParameterValue, AsyncCallback callback, object asyncState);

        bool EndHandleRunProcess(IAsyncResult result);

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, Action = "http://tempuri.org/IService/StillAlive")]
        bool StillAlive();

        [OperationContract(IsOneWay = false, IsTerminating = false, IsInitiating = false, AsyncPattern = true, Action = "http://tempuri.org/IService/StillAlive")]
        IAsyncResult BeginStillAlive(AsyncCallback callback, object asyncState);

        bool EndStillAlive(IAsyncResult result);
    }

    [GeneratedCode("System.ServiceModel", "3.0.0.0")]
    public interface IServiceCallback
    {
        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IService/Notify")]
        void Notify(string text);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IService/NotifyCommunicationEvent")]
        void NotifyCommunicationEvent(CommunicationEventArgs eventArgs);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IService/NotifyTrialTimeExpired")]
        void NotifyTrialTimeExpired();

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IService/NotifyActiveConnectionsChanged")]
        void NotifyActiveConnectionsChanged(int activeConnections);
    }
}
