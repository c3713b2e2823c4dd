using System;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Event args for download event args
    /// </summary>
    public class IUDownloadCompletedEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Path of the saved file; expected to be null when Cancelled is true.
        /// </summary>
        public string SaveFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// True if the download was cancelled, otherwise false.
        /// If true, then the path will be null
        /// </summary>
        public bool Cancelled
        {
            get;
            set;
        }

        /// <summary>
        /// The error that occurred during the download, if any
        /// </summary>
        public Exception Error
        {
            get;
            set;
        }
        #endregion
    }
}
