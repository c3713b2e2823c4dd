using System.Collections.Generic;
using DataContractLibrary;

namespace Galsavio.Communication.Center.Core.Process.RunProcessObserver
{
    /// <summary>
    /// Something that runs work at the before, between and after stages of a transfer.
    /// </summary>
    public interface IRunProcessListener
    {
        string ListenerName { get; }
        List<ProcessListenerAction> Actions { get; }

        void OnRunProcessBefore(ProcessListenerAction actionToRun, string parameter);
        void OnRunProcessBetween(ProcessListenerAction actionToRun, string parameter);
        void OnRunProcessAfter(ProcessListenerAction actionToRun, string parameter);
    }

    /// <summary>
    /// Holds the attached listeners by name and runs the registered ones for a stage.
    /// </summary>
    public interface IRunProcessObservable
    {
        Dictionary<string, IRunProcessListener> AttachedProcessListeners { get; }

        void AttachRunProcessProcessListener(IRunProcessListener listener);
        void DetachRunProcessProcessListener(IRunProcessListener listener);
        void HandleRunProcess(ProcessListenerType typeToRun, ServerConfiguration settings, string importParameterValue, string exportParameterValue);
    }
}
