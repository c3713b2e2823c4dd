namespace Galsavio.Communication.Center.Core.ViewModels
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using Commands;
    using Core.ExtensionMethod;
    using DataContractLibrary;
    using GalsavioLicenseServer;
    using Eventargs;
    using Helper;
    using global::Hardcodet.Wpf.TaskbarNotification;
    using Messaging.Mediator;
    using PropertyObserver;
    using SerialEngine;
    using ServiceInterfaces;
    using Services;
    using UI;
    using Utility;

    #endregion

    /// <summary>
    ///   Base class for all view models.
    /// </summary>
    [Serializable]
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region Fields

        #region Private

        /// <summary>
        /// Shared by every view model. Both ActivationInfo and UserActivationInfo write this one
        /// field, but only the UserActivationInfo setter raises a change notification.
        /// </summary>
        private static UserActivationInfo _info;

        #endregion Private

        #endregion Fields

        #region Methods

        #region Static

        /// <summary>
        /// Runs once, from the static constructor, so the activation info is read from disk a
        /// single time per process.
        /// </summary>
        private static void LoadUserActivationInfo()
        {
            var engine = new SerialEngine("DCS");
            _info = engine.ReadHiddenFile();
        }

        /// <summary>
        ///   Registers known service types with the <see cref = "ServiceProvider" />.
        /// </summary>
        private static void RegisterCoreServiceTypes()
        {
            // Any failure is logged and swallowed so the type initializer still completes.
            // Services added before the failing one stay registered; the ones after it are
            // missing.
            try
            {
                ServiceProvider.Add(typeof(IUIVisualizerService), new Galsavio.Communication.Center.Services.WPFUIVisualizerService());
                ServiceProvider.Add(typeof(IMessageBoxService), new WPFMessageBoxService());
                ServiceProvider.Add(typeof(IFolderBrowserService), new WPFFolderBrowserService());
                ServiceProvider.Add(typeof(IOpenFileService), new WPFOpenFileService());
                ServiceProvider.Add(typeof(ISaveFileService), new WPFSaveFileService());
            }
            catch (Exception exp)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
            }
        }

        #endregion Static

        #region Internal

        /// <summary>
        ///   Resolves the specified type from the Service Locator registrations.
        /// </summary>
        /// <typeparam name = "T">The service type to resolve.</typeparam>
        protected T Resolve<T>()
        {
            return ServiceProvider.Resolve<T>();
        }

        #endregion Internal

        #region Public

        /// <summary>
        ///   Raises the <see cref = "CloseRequest" /> event.
        /// </summary>
        public virtual void RaiseCloseRequest()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a NullReferenceException.
            EventHandler<CloseRequestEventArgs> handler = CloseRequest;
            if (handler != null)
            {
                // Handler exceptions are logged, not rethrown. One throwing handler still stops
                // the rest of the invocation list.
                try
                {
                    handler(this, new CloseRequestEventArgs(null));
                }
                catch (Exception exp)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                }
            }
        }

        /// <summary>
        ///   Raises the <see cref = "CloseRequest" /> event.
        /// </summary>
        public virtual void RaiseCloseRequest(bool? dialogResult)
        {
            // Same as the parameterless overload, but passes the given dialog result on to the
            // window.
            EventHandler<CloseRequestEventArgs> handler = CloseRequest;
            if (handler != null)
            {
                try
                {
                    handler(this, new CloseRequestEventArgs(dialogResult));
                }
                catch (Exception exp)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                }
            }
        }

        /// <summary>
        ///  Public facing interface for raising ActivateRequest.
        /// </summary>
        public virtual void RaiseActivateRequest()
        {
            // Like the close requests, handler failures are logged and not rethrown.
            EventHandler<EventArgs> handler = ActivateRequest;
            if (handler != null)
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception exp)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exp.Message, exp));
                }
            }
        }

        /// <summary>
        /// Tests the connection to a server that is guaranteed to be there all the time, use the license server as a dummy target for testing.
        /// </summary>
        /// <returns></returns>
        protected bool TestConnection()
        {
            try
            {
                // The license server URL serves only as a reachability target. No license check is
                // made here.
                var request = WebRequest.Create(new GalsavioLicenseServer().Url) as HttpWebRequest;
                // The value is in milliseconds, so GetResponse can block the calling thread for up
                // to 30 seconds.
                request.Timeout = 30000;
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // HttpWebRequest throws WebException for error statuses, so this branch only
                    // sees non-error, non-200 codes.
                    if (response.StatusCode != HttpStatusCode.OK)
                        return false;
                }
                return true;
            }
            catch (WebException)
            {
                // Only WebException maps to false. Any other exception reaches the caller.
                return false;
            }
        }

        #endregion Public

        #region Protected

        /// <summary>
        /// Takes prebuilt args so callers can cache them, as UserActivationInfo does with
        /// _userActivationInfoChangeArgs.
        /// </summary>
        protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        [Obsolete("Use NotifyPropertyChanged")]
        protected void OnPropertyChanged<T>(Expression<Func<T>> expression)
        {
            OnPropertyChanged(Reflect.GetProperty(expression).Name);
        }

        [Obsolete("Use NotifyPropertyChanged")]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Protected

        #region Public

        /// <summary>
        /// Raised when this view model raises a close request.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<CloseRequestEventArgs> CloseRequest;

        /// <summary>
        /// Raised when this view model raises an activate request.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<EventArgs> ActivateRequest;

        /// <summary>
        ///   Raised when a property on this object has a new value.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoked when this object is being cleaned up.
        /// </summary>
        public void Dispose()
        {
            OnDispose();
            // Dispose has no guard, so OnDispose runs again on every call.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///   Child classes can override this method to perform 
        ///   clean-up logic.
        /// </summary>
        protected virtual void OnDispose()
        { }

        #endregion Public

        #endregion Methods

        #region Properties

        #region Static

        /// <summary>
        /// Value for Windows NT Taskbar Icon.
        /// </summary>
        public static TaskbarIcon TaskBarIcon
        {
            get { return _taskbarIcon; }
            set { _taskbarIcon = value; }
        }

        /// <summary>
        /// Value to hold server configuration.
        /// </summary>
        public static ServerConfiguration ServerConfiguration
        {
            get { return _serverConfiguration; }
            set { _serverConfiguration = value; }
        }

        #endregion Static

        /// <summary>
        /// Value holdin the parent window handle for reference;
        /// </summary>
        public static Window ParentWindow { get; set; }

        /// <summary>
        /// Holds the main executing executeables path.
        /// </summary>
        public static string MainExecuteablePath { get; set; }

        /// <summary>
        /// Returst the user activation info.
        /// </summary>
        public static UserActivationInfo ActivationInfo
        {
            get { return _info; }
            protected set { _info = value; }
        }

        /// <summary>
        /// Returns the single static mediator, so every view model shares one message map.
        /// </summary>
        [CLSCompliant(false)]
        public Mediator Mediator { get { return mediator; } }

        /// <summary>
        /// Value returning the close popup command.
        /// </summary>
        public RelayCommand CloseActivePopupCommand { get { return _closeActivePopUpCommand; } }

        /// <summary>
        /// Value holdin the license key.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                // Trial licenses show fixed text. Every other type shows the stored key,
                // reformatted by SplitString.
                return UserActivationInfo.LicenseType == LicenseType.Trial ? "Trial Edition" : _info.LicenseKey.SplitString();
            }
        }

        /// <summary>
        /// Returns true if the license type permits WIFI.
        /// </summary>
        public bool IsWIFIEnabled
        {
            get
            {
                // Every license type except Seat enables WIFI, Trial included.
                return UserActivationInfo.LicenseType != LicenseType.Seat;
            }
        }

        /// <summary>
        /// Returns true if usb is active on the machine.
        /// </summary>
        public bool IsUSBEnabled
        {
            get
            {
                return ServerInformation.IsActiveSyncInstalled;
            }
        }

        /// <summary>
        /// Value holding the permission to check using the update server.
        /// </summary>
        protected bool IsAllowedToGetUpdate
        {
            get
            {
                // Uses IsTrial rather than LicenseType, so the two must agree for updates and the
                // displayed key to match.
                return !UserActivationInfo.IsTrial;
            }
        }

        /// <summary>
        /// Gets the user activation information.
        /// </summary>
        public UserActivationInfo UserActivationInfo
        {
            get { return _info; }
            protected set
            {
                _info = value;
                // Only subscribers of this instance are notified, even though the value is shared
                // by all view models.
                NotifyPropertyChanged(_userActivationInfoChangeArgs);
            }
        }

        public virtual string DisplayName { get; protected set; }

        #endregion Properties

        #region Fields

        #region Private

        /// <summary>
        /// Reference to mediator
        /// </summary>
        public static readonly Mediator mediator = new Mediator();

        /// <summary>
        /// Closes the active popup.
        /// </summary>
        private RelayCommand _closeActivePopUpCommand;

        private static TaskbarIcon _taskbarIcon;
        private static ServerConfiguration _serverConfiguration;

        /// <summary>
        /// Returns the proxy aquired either via the network helper or from the server configuratio values.
        /// </summary>
        /// <returns></returns>
        public IWebProxy GetProxy()
        {
            // Uses the static ServerConfiguration, so every view model gets a proxy built from the
            // same settings.
            return NetworkHelper.GetProxy(ServerConfiguration);
        }

        #endregion Private

        #region Public

        /// <summary>
        ///   Quickly and easily provides access to the application's Service Provider.
        ///   Child classes can register services using the <see cref = "ServiceProvider.Add" /> method.
        /// </summary>
        public static readonly ServiceProvider ServiceProvider = new ServiceProvider();

        #endregion Public

        #region Private

        /// <summary>
        /// Built once in the static constructor and reused on every notification, so no new args
        /// are allocated each time.
        /// </summary>
        private static readonly PropertyChangedEventArgs _userActivationInfoChangeArgs;

        #endregion Private

        #endregion Fields

        #region Constructor

        protected ViewModelBase()
        {
            // Registers during construction of the base class, which runs before any derived
            // constructor body.
            Mediator.Register(this);
            // The command can always execute and closes with a true result.
            _closeActivePopUpCommand = new RelayCommand(x => OnCloseActivePopUp(), x => true);
        }

        /// <summary>
        /// Order matters. The cached args and the services come first, then the activation info is
        /// read. An exception escaping this constructor makes ViewModelBase unusable for the rest
        /// of the process.
        /// </summary>
        static ViewModelBase()
        {
            _userActivationInfoChangeArgs = ObservableHelper.CreateArgs<ViewModelBase>(x => x.UserActivationInfo);
            RegisterCoreServiceTypes();
            LoadUserActivationInfo();
        }

        #endregion Constructor

        private void OnCloseActivePopUp()
        {
            RaiseCloseRequest(true);
        }
    }
}
