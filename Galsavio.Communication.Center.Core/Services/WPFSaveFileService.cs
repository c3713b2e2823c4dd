/*
 * Wraps a single SaveFileDialog that lives as long as the service. The properties read and write
 * straight through to that dialog. ShowDialog applies the filter, start folder and overwrite
 * setting, then shows the dialog modally over the given owner and passes back its nullable result.
 */
using Microsoft.Win32;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System.Windows;

namespace Galsavio.Communication.Center.Core.Services {
    /// <summary>
    /// Represent an implementation of the ISaveFileService interface, which abstracts the operations of a SaveFileDialog.
    /// </summary>
    public class WPFSaveFileService : ISaveFileService {

        #region Fields

        /// <summary>
        /// Created once and reused, so settings and the last chosen file name carry over between
        /// ShowDialog calls.
        /// </summary>
        private SaveFileDialog _saveFileDialog = new SaveFileDialog();

        #endregion // Fields

        #region Constructors

        public WPFSaveFileService() {
        }

        #endregion // Constructors

        #region Methods

        public bool? ShowDialog(Window owner) {
            if (!string.IsNullOrEmpty(Filter)) {
                _saveFileDialog.Filter = Filter;
            }

            if (!string.IsNullOrEmpty(InitialDirectory)) {
                _saveFileDialog.InitialDirectory = InitialDirectory;
            }

            _saveFileDialog.OverwritePrompt = OverwritePrompt;

            // Returns the dialog's own nullable result; read FileName after a true result.
            return _saveFileDialog.ShowDialog(owner);
        }

        #endregion // Methods

        #region Properties

        public string FileName {
            get { return _saveFileDialog.FileName; }
            // The setter ignores its value, so FileName only reflects what the dialog holds.
            set { }
        }

        public string Title {
            get { return _saveFileDialog.Title; }
            set { _saveFileDialog.Title = value; }
        }

        public string Filter {
            get { return _saveFileDialog.Filter; }
            set { _saveFileDialog.Filter = value; }
        }

        public string InitialDirectory {
            get { return _saveFileDialog.InitialDirectory; }
            set { _saveFileDialog.InitialDirectory = value; }
        }

        public bool OverwritePrompt {
            get { return _saveFileDialog.OverwritePrompt; }
            set { _saveFileDialog.OverwritePrompt = value; }
        }

        #endregion
    }
}
