/*
 * Keeps a lock-guarded map from string keys to Window types, and builds, wires and shows windows
 * on request. Register checks each key and type before adding it, and Unregister removes it. Show
 * and ShowDialog both go through CreateWindow. CreateWindow creates an instance of the registered
 * type, sets the given state as its DataContext and can make the application's main window its
 * owner. When that state is a ViewModelBase, the view model can close or activate the window
 * through its CloseRequest and ActivateRequest events. A key must be registered before it is
 * shown, and an unknown key yields false rather than an exception.
 */
namespace Galsavio.Communication.Center.Services
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Windows;

    #endregion

    public class WPFUIVisualizerService : Galsavio.Communication.Center.Core.ServiceInterfaces.IUIVisualizerService
    {
        #region Fields

        #region Private

        /// <summary>
        /// Every read and write of this registry happens under a lock on the dictionary itself, so
        /// registrations and lookups from different threads do not interleave.
        /// </summary>
        private readonly Dictionary<string, Type> _registeredWindows;

        #endregion Private

        #endregion Fields

        #region Constructor

        public WPFUIVisualizerService()
        {
            _registeredWindows = new Dictionary<string, Type>();
        }

        #endregion Constructor

        #region Methods

        #region Public

        /// <summary>
        /// Each entry goes through the checking Register, so a bad or duplicate entry throws
        /// partway through and leaves the earlier entries registered.
        /// </summary>
        public void Register(Dictionary<string, Type> startupData)
        {
            foreach (KeyValuePair<string, Type> item in startupData)
            {
                Register(item.Key, item.Value);
            }
        }

        #endregion Public

        #endregion Methods

        #region IUIVisualizerService Members

        /// <summary>
        /// A key that is already present makes Dictionary.Add throw ArgumentException, so a key
        /// must be unregistered before it can be registered again.
        /// </summary>
        public void Register(string key, Type winType)
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }
            if (winType == null)
            {
                throw new ArgumentNullException("winType");
            }
            if (!typeof(Window).IsAssignableFrom(winType))
            {
                throw new ArgumentException("winType must be of type Window");
            }

            lock (_registeredWindows)
            {
                _registeredWindows.Add(key, winType);
            }
        }

        /// <summary>
        /// Returns false when the key was not registered; windows already created from it stay
        /// open.
        /// </summary>
        public bool Unregister(string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }
            bool result;
            lock (_registeredWindows)
            {
                result = _registeredWindows.Remove(key);
            }
            return result;
        }

        /// <summary>
        /// Returns as soon as the window is shown, and false only for an unregistered key; a
        /// completion callback runs later, from Closed, with a null Result.
        /// </summary>
        public bool Show(string key, object state, bool setOwner, EventHandler<Core.Eventargs.UICompletedEventArgs> completedProc)
        {
            Window win = CreateWindow(key, state, setOwner, completedProc, false);
            if (win != null)
            {
                win.Show();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always asks for an owner. An unregistered key also yields false, the same value a
        /// cancelled dialog returns.
        /// </summary>
        public bool? ShowDialog(string key, object state)
        {
            Window win = CreateWindow(key, state, true, null, true);
            if (win != null)
            {
                return win.ShowDialog();
            }
            return false;
        }

        #endregion IUIVisualizerService Members

        #region Methods

        #region Private

        private Window CreateWindow(string key, object dataContext, bool setOwner, EventHandler<Core.Eventargs.UICompletedEventArgs> completedProc, bool isModal)
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            Type winType;
            lock (_registeredWindows)
            {
                if (!_registeredWindows.TryGetValue(key, out winType))
                {
                    return null;
                }
            }

            // Register only checks the base type, so a type without a public parameterless
            // constructor fails here rather than at registration.
            var win = (Window)Activator.CreateInstance(winType);
            win.DataContext = dataContext;

            if (setOwner)
            {
                try
                {
                    // If Application.Current is null or assigning the owner fails, the empty catch
                    // leaves the window unowned and at its default startup location.
                    win.Owner = Application.Current.MainWindow;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                catch
                {}
            }

                if (dataContext != null)
                {
                    if (dataContext is Core.ViewModels.ViewModelBase)
                    {
                        // Handlers are added on every call, so a view model shown twice keeps
                        // handlers for both windows; modal windows pass the requested result on to
                        // DialogResult so that ShowDialog returns it.
                        if (isModal)
                        {
                            (dataContext as Core.ViewModels.ViewModelBase).CloseRequest += (s, e) =>
                            {
                                try
                                {
                                    // Setting DialogResult closes a modal window, except when it is
                                    // the unchanged null, so a null result closes it directly. It
                                    // throws InvalidOperationException when the window was not
                                    // shown as a dialog, which is why Close is the fallback.
                                    win.DialogResult = e.Result;
                                    if (e.Result == null)
                                    {
                                        win.Close();
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    win.Close();
                                }
                            };
                        }
                        else
                        {
                            (dataContext as Core.ViewModels.ViewModelBase).CloseRequest += (s, e) => win.Close();
                        }

                        (dataContext as Core.ViewModels.ViewModelBase).ActivateRequest += (s, e) =>
                        {
                            win.Activate();
                        };
                    }
                }

            if (completedProc != null)
            {
                // Reports the original dataContext as State; for modal windows the Result is read
                // at close time, so it holds whatever DialogResult was last set.
                win.Closed +=
                    (s, e) => completedProc(this,
                                            new Core.Eventargs.UICompletedEventArgs { State = dataContext, Result = isModal ? win.DialogResult : null });
            }
            return win;
        }

        #endregion Private

        #endregion Methods
    }
}
