using System;
using Galsavio.Communication.Center.Core.Eventargs;

namespace Galsavio.Communication.Center.Core.ServiceInterfaces
{
    /// <summary>
    /// Shows the window registered under a key with the given state as its data context.
    /// </summary>
    public interface IUIVisualizerService
    {
        void Register(string key, Type winType);

        bool Unregister(string key);

        bool Show(string key, object state, bool setOwner, EventHandler<UICompletedEventArgs> completedProc);

        bool? ShowDialog(string key, object state);
    }
}
