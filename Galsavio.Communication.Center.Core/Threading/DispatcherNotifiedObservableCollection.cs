using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Galsavio.Communication.Center.Core.Threading
{
    /// <summary>
    /// Raises CollectionChanged for each handler on the dispatcher of the object that handles it
    /// (a bound view); other handlers, as in the service where there is no UI, are called inline.
    /// </summary>
    public class DispatcherNotifiedObservableCollection<T> : ObservableCollection<T>
    {
        public DispatcherNotifiedObservableCollection()
        {
        }

        public DispatcherNotifiedObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler handlers = CollectionChanged;
            if (handlers == null) return;

            using (BlockReentrancy())
            {
                foreach (NotifyCollectionChangedEventHandler handler in handlers.GetInvocationList())
                {
                    var dispatcherObject = handler.Target as DispatcherObject;
                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                    {
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, (Action)(() => handler(this, e)));
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }
    }
}
