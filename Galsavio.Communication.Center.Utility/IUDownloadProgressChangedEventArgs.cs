using System;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Event args for download progress
    /// </summary>
    public class IUDownloadProgressChangedEventArgs : EventArgs
    {
        #region Properties
        public long BytesReceived { get; set; }

        public long TotalBytesToReceive { get; set; }

        public int ProgressPercentage { get; set; }

        /// <summary>
        /// Received and total size as text, e.g. "1.5 KB / 3 KB"
        /// </summary>
        public string ProgressText { get; set; }
        #endregion
    }
}
