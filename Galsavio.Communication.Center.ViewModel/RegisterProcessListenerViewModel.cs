using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.Threading;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using Galsavio.Communication.Center.Core.ExtensionMethod;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Proxy;

namespace Galsavio.Communication.Center.ViewModel
{
    public sealed class RegisterProcessListenerViewModel : ViewModelBase
    {
        #region private members
        private DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>> _listWithProcesses;
        private KeyValuePair<string, List<ProcessListenerAction>>? _selectedItem;
        private string _headerText;
        private BackgroundTaskManager<DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>>> _backgroundWorker;
        private ViewMode _viewMode;
        private ProcessListenerAction _currentSelectedAction;
        private static PropertyChangedEventArgs _headerTextChangeArgs = ObservableHelper.CreateArgs<RegisterProcessListenerViewModel>(x => x.HeaderText);
        private static PropertyChangedEventArgs _currentSelectedProcessChangeArgs = ObservableHelper.CreateArgs<RegisterProcessListenerViewModel>(x => x.CurrentSelectedProcess);
        private static PropertyChangedEventArgs _currentSelectedActionChangeArgs = ObservableHelper.CreateArgs<RegisterProcessListenerViewModel>(x => x.CurrentSelectedAction);
        #endregion

        #region ctor
        public RegisterProcessListenerViewModel()
        {
            _listWithProcesses = new DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>>();

            // Choose stays disabled until both a process and one of its actions are selected.
            // CurrentSelectedProcess is nullable, so null here means nothing is picked.
            ChooseCommand = new RelayCommand(x => ExecuteChooseCommand(),
                                             x => CurrentSelectedProcess != null && CurrentSelectedAction != null);

           
            CloseCommand = new RelayCommand(x => ExecuteCloseCommand(), x => { return true; });

            SetupBackgroundWorker();
        }
        #endregion

        #region private methods
        private void SetupBackgroundWorker()
        {
            // Loads the listeners on a background task and fills the list in the completion
            // callback. The callback is expected to run on the UI thread, because it touches bound
            // properties.
            _backgroundWorker = new BackgroundTaskManager<DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>>>(() =>
            {
                try
                {
                    // get all process and build an observable collection which can be displayed
                    var processes = ProxySingleton.Instance.GetRegisteredRunProcessListeners;

                    if (processes != null)
                    {
                        return new DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>>(
                           processes.ToList().Where(x => x.Key != RunFileProcess.IdentifierName));
                    }



                    return null;
                }
                catch (InvalidOperationException ex)
                {
                    // The message box must be shown through the parent window's dispatcher because
                    // this code runs off the UI thread. Returning null makes the callback show the
                    // "no registered processes" header.
                    ParentWindow.InvokeIfRequired(() => { ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message); },
                                                                      DispatcherPriority.Input);
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    return null;
                }
                catch (Exception ex)
                {
                    ParentWindow.InvokeIfRequired(() => { ServiceProvider.Resolve<IMessageBoxService>().ShowError(ex.Message); },
                                                                      DispatcherPriority.Input);
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    return null;
                }
            }, (result =>
            {
                if (result != null && result.Count > 0)
                {
                    result.ToList().ForEach(x => ListWithAvailableProcesses.Add(x));

                    if (_viewMode == ViewMode.Edit)
                    {
                        // FirstOrDefault on a KeyValuePair returns default(KeyValuePair) with a
                        // null Key when nothing matches, which is why the check below tests Key
                        // rather than the item.
                        var processToEdit = ListWithAvailableProcesses.FirstOrDefault(x => x.Key == ItemToEdit.ListenerName);

                        if (processToEdit.Key != null)
                        {
                            CurrentSelectedProcess = processToEdit;
                            HeaderText = "Change Action for - " + CurrentSelectedProcess.Value.Key;
                        }
                        else
                            HeaderText = "The specified process to edit was not found. Verify process is running";
                    }
                    else
                    {
                        HeaderText = "Choose which Process to register";
                        // Create mode preselects the first process, which also preselects its
                        // first action through the CurrentSelectedProcess setter. Indexing is safe
                        // here because Count > 0 was checked above.
                        CurrentSelectedProcess = ListWithAvailableProcesses[0];
                    }
                }
                else
                {
                    HeaderText = "There is no registered processes. Verify processes is running";
                }
            }));
        }
        #endregion

        #region properties
        public string HeaderText
        {
            get { return _headerText; }
            set
            {
                _headerText = value;
                NotifyPropertyChanged(_headerTextChangeArgs);
            }
        }

        public ViewMode CurrentViewMode
        {
            get
            {
                return _viewMode;
            }
            set
            {
                _viewMode = value;
                // Any mode other than Edit counts as creating new. No change notification is
                // raised, so CurrentViewMode should be set before the view binds to IsCreateNew.
                IsCreateNew = _viewMode == ViewMode.Edit ? false : true;
            }
        }

        public DataContractLibrary.RegisteredListener ItemToEdit
        {
            get;
            set;
        }

        public bool IsCreateNew
        {
            get;
            set;
        }

        internal void GetAvailableRunProcessListeners()
        {
            // Clearing first prevents a repeated load from adding the same processes twice, since
            // the callback only appends.
            ListWithAvailableProcesses.Clear();
            HeaderText = "Retreiving all registered Processes";
            _backgroundWorker.RunBackgroundTask();
        }

        public KeyValuePair<string, List<ProcessListenerAction>>? CurrentSelectedProcess
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                _selectedItem = value;
                NotifyPropertyChanged(_currentSelectedProcessChangeArgs);

                if (_selectedItem != null)
                {
                    if (value.Value.Value != null && value.Value.Value.Count > 0)
                    {
                        // When editing, the stored action is selected by name instead of the first
                        // one. If no action has that name, Find returns null and Choose stays
                        // disabled.
                        if (ItemToEdit != null)
                        {
                            CurrentSelectedAction = CurrentSelectedProcess.Value.Value.Find(x => x.Name == ItemToEdit.Action);
                            return;
                        }

                        CurrentSelectedAction = value.Value.Value[0];
                    }
                    else
                    {
                        // A process with a null or empty action list has no action to choose.
                        CurrentSelectedAction = null;
                    }
                }
            }
        }

        public ProcessListenerAction CurrentSelectedAction
        {
            get
            {
                return _currentSelectedAction;
            }

            set
            {
                _currentSelectedAction = value;
                NotifyPropertyChanged(_currentSelectedActionChangeArgs);
            }
        }

        public DispatcherNotifiedObservableCollection<KeyValuePair<string, List<ProcessListenerAction>>> ListWithAvailableProcesses
        {
            get { return _listWithProcesses; }
            set { _listWithProcesses = value; }
        }

        public RelayCommand ChooseCommand
        {
            get;
            set;
        }

        private void ExecuteChooseCommand()
        {
            DataContractLibrary.RegisteredListener listener = new DataContractLibrary.RegisteredListener();
            listener.ListenerName = CurrentSelectedProcess.Value.Key;
            listener.Action = CurrentSelectedAction.Name;



            // Only Create sends the register message; every other mode is reported as an edit of
            // an existing listener.
            if (CurrentViewMode == ViewMode.Create)
                Mediator.NotifyColleagues("RegisterRunProcessListener", listener);
            else
                Mediator.NotifyColleagues("RegisteredRunProcessListenerEdited", listener);
        }

        public RelayCommand CloseCommand
        {
            get;
            set;
        }
        #endregion

        #region commands
        public void ExecuteCloseCommand()
        {
            CloseActivePopupCommand.Execute(null);
        }

        #endregion
    }
}
