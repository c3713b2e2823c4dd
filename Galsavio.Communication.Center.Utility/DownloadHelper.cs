/*
 * Wraps a WebClient to download one URL to a file asynchronously and re-raises its progress and
 * completion as this program's own event types. The constructor creates and wires the client, and
 * StartDownload begins the transfer and returns at once. The handlers translate each WebClient
 * notification, adding a formatted byte count to progress and the target path to completion.
 * Dispose unhooks the handlers before cancelling, so subscribers get no callbacks afterwards.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace Galsavio.Communication.Center.Utility
{
    public class DownloadHelper: IDisposable
    {
        public string Url { get; private set; }
        public string SaveFilePath { get; private set; }
        /// <summary>
        /// Becomes true when the client reports completion, whether the download succeeded, failed
        /// or was cancelled; it is never reset.
        /// </summary>
        public bool IsCompleted { get; private set; }
        private WebClient Web { get; set; }

        public event EventHandler<IUDownloadProgressChangedEventArgs> OnProgressChanged;
        public event EventHandler<IUDownloadCompletedEventArgs> OnDownloadCompleted;


        public DownloadHelper(string url,string saveFilePath)
        {
            Url = url;
            SaveFilePath = saveFilePath;
            Initialize();
        }

        private void Initialize()
        {
            // Created once per instance; both handlers are attached here and only removed in
            // Dispose.
            Web = new WebClient();
            Web.DownloadFileCompleted += Web_DownloadFileCompleted;
            Web.DownloadProgressChanged += Web_DownloadProgressChanged;
            IsCompleted = false;
        }

        private void Web_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (OnProgressChanged != null)
            {
                string totalBytes = "";
                string downloadedBytes = "";
                // The indicator comes from the total size so both numbers would share one scale.
                var  indicator = GetFilesizeIndicator(e.TotalBytesToReceive);
                totalBytes = HumanReadableFileSize(e.TotalBytesToReceive, indicator);
                // E.g. 1536 of 3072 bytes gives the text "1.5 KB / 3 KB".
                downloadedBytes = HumanReadableFileSize(e.BytesReceived, indicator);
                string progressText = string.Format("{0} / {1}", downloadedBytes,totalBytes);
                OnProgressChanged(this, new IUDownloadProgressChangedEventArgs{BytesReceived =  e.BytesReceived, TotalBytesToReceive = e.TotalBytesToReceive, ProgressPercentage = e.ProgressPercentage, ProgressText = progressText});
            }
        }

        private void Web_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Set before subscribers are notified, so a handler reading IsCompleted already sees
            // true.
            IsCompleted = true;
            
            if (OnDownloadCompleted != null)
            {
                // Cancelled and Error are passed through unchanged, so subscribers must check them
                // before using the file at SaveFilePath.
                OnDownloadCompleted(this, new IUDownloadCompletedEventArgs { Cancelled = e.Cancelled, Error = e.Error, SaveFilePath = this.SaveFilePath});
            }
        }

        public void StartDownload()
        {
            // new Uri throws UriFormatException for a malformed Url before any transfer starts.
            Web.DownloadFileAsync(new Uri(Url), SaveFilePath);
        }

        public void CancelDownload()
        {
            
            // Cancellation is only requested while a transfer runs; the completion event then
            // reports Cancelled as true.
            if (Web != null && Web.IsBusy)
            {
                Web.CancelAsync();
            }
        }

        private int GetFilesizeIndicator(long bytes)
        {
             // Thresholds are 2^30 and 2^20 bytes: 2 for a gibibyte or more, 1 for a mebibyte or
             // more, 0 below.
             if (bytes >= 1073741824)
                 return 2;
             else if (bytes >= 1048576)
                 return 1;
             else
                 return 0;
        }

        private string HumanReadableFileSize(long bytes, int indicator)
        {
            // Always divides by 1024 and appends KB with at most two decimals: 5,242,880 bytes
            // gives "5120 KB".
            return string.Format("{0:0.##}", bytes / 1024.0) + " KB";
        }

        public void Dispose()
        {
            if(Web != null)
            {
                // Unhooked first so the cancellation below no longer calls back into this object.
                Web.DownloadFileCompleted -= Web_DownloadFileCompleted;
                Web.DownloadProgressChanged -= Web_DownloadProgressChanged;
                if(Web.IsBusy)
                    Web.CancelAsync();
                Web.Dispose();
            }
        }
    }
}
