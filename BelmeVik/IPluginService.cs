/*
 * Declares the duplex WCF contract that a plugin process uses. After Connect opens a session, the
 * plugin attaches or detaches listeners for process-run actions, starts or stops a service and
 * reports run completion or errors. The host calls back through IPluginServiceCallback before,
 * between and after each action. Disconnect ends the session.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace BelmeVik
{
    /// <summary>
    /// SessionMode.Required means the binding must support sessions. Every operation below except
    /// Connect is non-initiating, so Connect must be the first call on a new channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPluginServiceCallback))]
    public interface IPluginService
    {
        [OperationContract(IsInitiating = true)]
        void Connect(string pluginName);

        /// <summary>
        /// One-way and terminating: the session closes after this call, and the plugin gets no
        /// reply or fault back.
        /// </summary>
        [OperationContract(IsOneWay = true, IsTerminating = true)]
        void Disconnect();

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void AttachRunProcessProcessListener(List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void AttachRunProcessProcessListenerWithServiceName(List<Galsavio.Communication.Center.Core.Process.ProcessListenerAction> actions, string serviceControllerName);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void DetachRunProcessProcessListener();

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void StartStopService(string serviceControllerName, bool startService);

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void OnRunProcessCompleted();

        [OperationContract(IsInitiating = false, IsOneWay = true, IsTerminating = false)]
        void OnRunProcessError(string error);

        /// <summary>
        /// The only request-reply operation, so a caller can use it to learn whether the channel
        /// still works; a one-way call would not report that.
        /// </summary>
        [OperationContract(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
        bool StillAlive();
    }

    public interface IPluginServiceCallback
    {
        /// <summary>
        /// Every callback is one-way, so the host does not wait for the plugin to handle it.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void Notify(string text);

        [OperationContract(IsOneWay = true)]
        void OnRunProcessBefore(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);

        [OperationContract(IsOneWay = true)]
        void OnRunProcessBetween(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);

        [OperationContract(IsOneWay = true)]
        void OnRunProcessAfter(Galsavio.Communication.Center.Core.Process.ProcessListenerAction actionToRun, string param);
    }

}
