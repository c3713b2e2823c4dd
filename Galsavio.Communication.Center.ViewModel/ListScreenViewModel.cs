namespace Galsavio.Communication.Center.ViewModel
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Galsavio.Communication.Center.Controls.Controls.DynamicListView;
    using Galsavio.Communication.Center.Core.Commands;
    using Galsavio.Communication.Center.Core.ViewModels;

    /// <summary>
    /// Generic popup that shows a list of items with column settings, a caption and a message;
    /// Apply only closes it.
    /// </summary>
    public class ListScreenViewModel<T>: ViewModelBase
    {
        private RelayCommand _applyCommand;
        private ColumnConfig _config;
        private IEnumerable<T> _data;
        private string _caption;
        private string _message;

        /// <summary>
        /// Defaults to the caption "Info" and an empty message.
        /// </summary>
        public ListScreenViewModel(ColumnConfig config, IEnumerable<T> data): this(config, data, "Info", string.Empty)
        {
        }

        public ListScreenViewModel(ColumnConfig config, IEnumerable<T> data, string caption, string message)
        {
            this.Config = config;
            this.Data = data;
            this.Caption = caption;
            Message = message;
            // Apply is always enabled.
            this._applyCommand = new RelayCommand(x => base.CloseActivePopupCommand.Execute(null), x => true);
        }

        public ColumnConfig Config
        {
            get
            {
                return this._config;
            }
            private set
            {
                // For Config this is a reference comparison, so notification fires only when a
                // different instance is set.
                if (value != this._config)
                {
                    this._config = value;
                    this.NotifyPropertyChanged(new PropertyChangedEventArgs("Config"));
                }
            }
        }

        public IEnumerable<T> Data
        {
            get
            {
                return this._data;
            }
            private set
            {
                // A null value throws here, because Equals is called on it.
                if (value.Equals(this._data) == false)
                {
                    this._data = value;
                    this.NotifyPropertyChanged(new PropertyChangedEventArgs("Data"));
                }
            }
        }

        public string Caption
        {
            get
            {
                return this._caption;
            }
            private set
            {
                // String comparison by value, so setting the same text raises no notification.
                if (value != this._caption)
                {
                    this._caption = value;
                    this.NotifyPropertyChanged(new PropertyChangedEventArgs("Caption"));
                }
            }
        }

        public string Message
        {
            get { return _message; }
            private set
            {
                if (value != _message)
                {
                    _message = value;
                    NotifyPropertyChanged(new PropertyChangedEventArgs("Message"));
                }
            }
        }

        public RelayCommand ApplyCommand
        {
            get { return this._applyCommand; }
        }
    }
}
