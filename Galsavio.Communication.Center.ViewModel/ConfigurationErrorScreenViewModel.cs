/*
 * Shows configuration errors as key/value entries on a popup screen and offers one command that
 * closes the active popup. The error list is set only in the constructor.
 */
using Galsavio.Communication.Center.Core;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.PropertyObserver;
using Galsavio.Communication.Center.Core.ViewModels;
using System.Collections.Generic;

namespace Galsavio.Communication.Center.ViewModel
{
    public class ConfigurationErrorScreenViewModel : ViewModelBase
    {
        private RelayCommand _applyCommand;
        private List<System.Collections.DictionaryEntry> _errors;
        /// <summary>
        /// Built once per type and reused for every Errors change notification.
        /// </summary>
        private static System.ComponentModel.PropertyChangedEventArgs _errorsChangeArgs = ObservableHelper.CreateArgs<ConfigurationErrorScreenViewModel>(x => x.Errors);
        
        public ConfigurationErrorScreenViewModel(List<System.Collections.DictionaryEntry> errors)
        {
            Errors = new List<System.Collections.DictionaryEntry>();
            // Errors ends up holding the caller's own list, which may be null, after two change
            // notifications.
            Errors = errors;
            // The command ignores its argument and can always execute.
            _applyCommand = new RelayCommand((x) => { CloseActivePopupCommand.Execute(null); }, x => true);
        }

        public List<System.Collections.DictionaryEntry> Errors
        {
            get
            {
                return _errors;
            }
            private set
            {
                _errors = value;
                NotifyPropertyChanged(_errorsChangeArgs);
            }
        }

        public RelayCommand ApplyCommand
        {
            get
            {
                return _applyCommand;
            }
        }
    }
}
