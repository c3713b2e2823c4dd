namespace Galsavio.Communication.Center
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using Core.ServiceInterfaces;
    using Core.ViewModels;
    using DataContractLibrary;
    using Hardcodet.Wpf.TaskbarNotification;
    using ViewModel;
    using Views;

    /// <summary>
    /// Starts the client: licence, configuration, dialogs, tray icon and the main window.
    /// </summary>
    public partial class App : Application
    {
        private MainWindowViewModel _mainWindowViewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The view models read the licence when first touched, so it is read here first.
            try
            {
                new SerialEngine.SerialEngine("DCS").ReadHiddenFile();
            }
            catch (Exception)
            {
                MessageBox.Show("It was not possible to open the license file.\n\nApplication terminates", "Galsavio Communication Center", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Environment.Exit(-1);
            }

            var loadingScreen = new Controls.LoadingScreen();
            loadingScreen.Show();
            ViewModelBase.ServerConfiguration = ServerConfigurationManager.CreateServerConfiguration();

            var visualizer = ViewModelBase.ServiceProvider.Resolve<IUIVisualizerService>();
            visualizer.Register("ConfigurationErrorScreen", typeof(ConfigurationErrorScreen));
            visualizer.Register("RegisterProcessListenerPopup", typeof(RegisterProcessListenerPopup));
            visualizer.Register("ListScreen", typeof(ListScreen));
            visualizer.Register("ChangeDeviceSerialNumberWindow", typeof(ChangeDeviceSerialNumberWindow));
            visualizer.Register("AutoUpdateWithPluginsWindow", typeof(AutoUpdateWithPluginsWindow));
            visualizer.Register("LicenseExpiredForm", typeof(LicenseExpiredForm));
            visualizer.Register("NoUpdateWindow", typeof(Controls.NoUpdateWindow));
            visualizer.Register("SupportHelpPopup", typeof(SupportHelpPopup));
            visualizer.Register("ActivateLicenseKeyWindow", typeof(ActivateLicenseKeyWindow));
            visualizer.Register("ChangeLicenseKeyWindow", typeof(ChangeLicenseKeyWindow));
            visualizer.Register("WPFMessageBoxWindow", typeof(WPFMessageBoxWindow));
            ViewModelBase.ServiceProvider.Add(typeof(IMessageBoxService), new MessageBoxWindowService());

            ViewModelBase.TaskBarIcon = new TaskbarIcon();
            ViewModelBase.MainExecuteablePath = Assembly.GetExecutingAssembly().Location;

            var window = new MainWindow();
            ViewModelBase.ParentWindow = window;
            MainWindow = window;
            _mainWindowViewModel = new MainWindowViewModel();
            _mainWindowViewModel.Initialize();
            window.DataContext = _mainWindowViewModel;
            window.Show();
            loadingScreen.CloseWindow();

            var errors = ViewModelBase.ServerConfiguration.ValidationErrors;
            _mainWindowViewModel.ConfigurationErrors = errors != null && errors.Any() ? errors : null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_mainWindowViewModel != null)
                _mainWindowViewModel.Dispose();
            (ViewModelBase.TaskBarIcon as IDisposable)?.Dispose();

            base.OnExit(e);
        }
    }
}
