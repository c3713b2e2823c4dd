/*
 * Declares the duplex WCF contract between the service host and its client. After Connect, the
 * client reads and writes server configuration, installs or removes service plugins, sets
 * autostart, launches auto-update and queries registered run-process listeners. It can also run or
 * kill a process and forward licence changes. The host pushes text messages, communication events,
 * trial expiry and the active connection count back through IServiceCallback, and Disconnect ends
 * the session.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.SerialEngine;
using DataContractLibrary;

namespace BelmeVik
{
    /// <summary>
    /// Sessions are required so that each callback channel belongs to one connected client. All
    /// later operations are non-initiating, so a channel must start with Connect.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceCallback))]
    public interface IService
    {
        [OperationContract(IsInitiating = true)]
        void Connect();

        [OperationContract(IsOneWay = true, IsTerminating = true)]
        void Disconnect();

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void StartStopService(string serviceControllerName, bool startService);

        /// <summary>
        /// Operations with IsOneWay = false block the caller until the host replies and carry back
        /// its result or fault. The one-way ones return at once and give the caller no result and
        /// no error.
        /// </summary>
        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        DataContractLibrary.ServerConfiguration GetConfig();

        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool SetConfig(DataContractLibrary.ServerConfiguration config, bool restartRequired);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void Shutdown();

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void RestartTrialTimer();

        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool ProcessAutoUpdate(string arguments);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void LicenseInformationChanged(UserActivationInfo info);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void RefreshRegisteredGalsavioClients();

        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool HandleUninstallInstallServicePlugin(string path, string serviceControllerName, bool installPlugin);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void HandleAutoStart(string path, bool enabled);

        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        [ServiceKnownType(typeof(ProcessListenerAction))]
        Dictionary<string,List<ProcessListenerAction>> GetRegisteredRunProcessListeners();

        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool HandleRunProcess(string processListenerTypeString, ServerConfiguration settings, string importParameterValue, string exportParameterValue);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void KillRunningProcess();

        /// <summary>
        /// Request-reply on purpose: its returning shows that the session is still usable.
        /// </summary>
        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool StillAlive();        
    }

    /// <summary>
    /// Implemented by the client. Every member is one-way, so the host does not wait for the client
    /// to process a notification.
    /// </summary>
    public interface IServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void Notify(string text);

        [OperationContract(IsOneWay = true)]
        void NotifyCommunicationEvent(DataContractLibrary.CommunicationEventArgs eventArgs);

        [OperationContract(IsOneWay = true)]
        void NotifyTrialTimeExpired();

        [OperationContract(IsOneWay = true)]
        void NotifyActiveConnectionsChanged(int activeConnections);
    }

}
