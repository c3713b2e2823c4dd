/*
 * Wraps a WinForms FolderBrowserDialog behind IFolderBrowserService. SelectedPath and Description
 * pass straight through to one dialog instance kept for the service's lifetime, so a folder chosen
 * in one ShowDialog call becomes the starting folder of the next.
 */
using System.Windows.Forms;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System.IO;
using System;
using Galsavio.Communication.Center.Utility;

namespace Galsavio.Communication.Center.Core.Services
{
    public class WPFFolderBrowserService : IFolderBrowserService
    {
        private FolderBrowserDialog _folderBrowserDialog = new FolderBrowserDialog();

        public DialogResult ShowDialog()
        {
            try
            {
                // The preset path is reapplied only while that directory still exists.
                if (!string.IsNullOrEmpty(SelectedPath) && Directory.Exists(SelectedPath))
                {
                    _folderBrowserDialog.SelectedPath = SelectedPath;
                }
                return _folderBrowserDialog.ShowDialog();
            }
            catch (UnauthorizedAccessException ex)
            {
                // After an access error it logs a warning and retries from the drive root; if the
                // retry fails, the exception propagates to the caller.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Warning, "Could not open directory.", ex));
                _folderBrowserDialog.SelectedPath = @"C:\";
                return _folderBrowserDialog.ShowDialog();
            }
        }

        public string SelectedPath
        {
            get
            {
                return _folderBrowserDialog.SelectedPath;
            }
            set
            {
                _folderBrowserDialog.SelectedPath = value;
            }
        }

        public string Description
        {
            get
            {
                return _folderBrowserDialog.Description;
            }
            set
            {
                _folderBrowserDialog.Description = value;
            }
        }
    }
}
