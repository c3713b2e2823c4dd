using Microsoft.Win32;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System.Windows;

namespace Galsavio.Communication.Center.Core.Services {
    /// <summary>
    /// Represent an implementation of the IOpenFileService interface, which abstracts the operations of an OpenFileDialog.
    /// </summary>
    public class WPFOpenFileService : IOpenFileService {

        private OpenFileDialog _openFileDialog = new OpenFileDialog();

        /// <summary>
        /// Returns true only when the user chose a file; read FileName only in that case.
        /// </summary>
        public bool? ShowDialog(Window owner) {
            return _openFileDialog.ShowDialog(owner);
        }

        public string FileName {
            get { return _openFileDialog.FileName; }
            set { _openFileDialog.FileName = value; }
        }

        public string Title {
            get { return _openFileDialog.Title; }
            set { _openFileDialog.Title = value; }
        }

        public string Filter {
            get { return _openFileDialog.Filter; }
            set { _openFileDialog.Filter = value; }
        }

        public string InitialDirectory {
            get { return _openFileDialog.InitialDirectory; }
            set { _openFileDialog.InitialDirectory = value; }
        }
    }
}
