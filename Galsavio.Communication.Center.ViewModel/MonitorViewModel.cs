namespace Galsavio.Communication.Center.ViewModel
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Core.Commands;
    using Core.ExtensionMethod;
    using Core.ServiceInterfaces;
    using Core.Threading;
    using Core.ViewModels;
    using DataContractLibrary;
    using Galsavio.Communication.Center.Proxy;

    using Galsavio.Communication.Center.Utility;

    /// <summary>
    /// Page that lists live service messages, newest first, and can save them to a text file.
    /// </summary>
    public class MonitorViewModel : PageViewModel
    {
        #region Fields

        private DispatcherNotifiedObservableCollection<DictionaryEntry> _logList;

        #endregion Fields

        #region Constructors

        public MonitorViewModel()
        {
            base.DisplayName = "Monitor";
            _logList = new DispatcherNotifiedObservableCollection<DictionaryEntry>();

            // Events from the shared proxy can arrive off the UI thread; AddToList marshals them
            // to the window dispatcher.
            ProxySingleton.Instance.MessageReceived += this.Instance_MessageReceived;
            ProxySingleton.Instance.ConfigurationReceived += this.Instance_ConfigurationReceived;

            this.SetupCommands();
        }

        #endregion Constructors

        #region Methods

        private void SetupCommands()
        {
            // Both commands stay disabled while the list is empty.
            this.ClearCommand = new RelayCommand(x => _logList.Clear(), x => _logList.Count > 0);
            this.SaveCommand = new RelayCommand(x => this.ExecuteSaveCommand(), x => _logList.Count > 0);
        }

        private void AddToList(String value)
        {
            ViewModelBase.ParentWindow.InvokeIfRequired(() =>
            {
                // Caps the list at 150 entries: when it is full, the oldest entry at the end is
                // removed before the new one is inserted at the top.
                if (_logList.Count >= 150)
                {
                    _logList.RemoveAt(_logList.Count - 1);
                }
                // The key is the formatted receive time and the value is the message; the save
                // step writes both as "key value".
                _logList.Insert(0, new DictionaryEntry(DateTime.Now.ToString("dd. MMMM - yyyy HH:mm:ss"), value));

                // Raised so WPF re-queries CanExecute for Clear and Save now that the count has
                // changed.
                CommandManager.InvalidateRequerySuggested();
            }, DispatcherPriority.DataBind);
        }

        #endregion Methods

        #region Properties

        public RelayCommand ClearCommand { get; set; }
        public RelayCommand SaveCommand { get; set; }

        public ObservableCollection<DictionaryEntry> LogList
        {
            get { return _logList; }
        }

        #endregion Properties

        #region ICommands

        /// <summary>
        /// Dialog failures and write failures are handled separately so each gets its own user
        /// message.
        /// </summary>
        private void ExecuteSaveCommand()
        {
            try
            {
                var saveFileService = ViewModelBase.ServiceProvider.Resolve<ISaveFileService>();
                saveFileService.Title = "Please select where to save Log window";
                var result = saveFileService.ShowDialog(null);

                if (result.HasValue && result.Value)
                {
                    try
                    {
                        // Passing false overwrites an existing file instead of appending to it.
                        using (var sw = new System.IO.StreamWriter(saveFileService.FileName, false))
                        {
                            // Writes a snapshot copy of the list, newest entry first.
                            this._logList.ToList().ForEach(entry => sw.WriteLine(entry.Key + " " + entry.Value));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowError("Could not save log window\n\nPlease try again");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                ViewModelBase.ServiceProvider.Resolve<IMessageBoxService>().ShowError("It was not possible to browse for the Save Path.\n\nPlease try to restart Galsavio Communication Center.");
            }
        }

        private void Instance_ConfigurationReceived(Object sender, ServerConfiguration args)
        {
            // Logs the sender's text rather than the configuration argument.
            this.AddToList(sender.ToString());
        }

        private void Instance_MessageReceived(Object sender, String args)
        {
            this.AddToList(args);
        }

        #endregion ICommands
    }
}
