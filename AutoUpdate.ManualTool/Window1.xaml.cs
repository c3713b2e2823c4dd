/*
 * Runs a manual update from a WPF window. On load it reads the license details. The update button
 * checks for administrator rights and starts a background worker, which tests the license server
 * connection and asks AutoUpdateManager whether a newer version exists. The completion handler
 * runs back on the UI thread. It reports an expired license, an unreachable service or that no
 * update exists, or it calls HandleUpdate, which downloads and unzips the package, starts
 * Updater.exe and exits. Both buttons stay disabled while work runs, and every path that does not
 * end the process enables them again.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.ComponentModel;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using AutoUpdateDLL;
using AutoUpdateDLL.com.galsavio.www;
using Galsavio.Communication.Center.SerialEngine;
using ZipLibrary;

namespace AutoUpdate.ManualTool
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        #region Private members
        //The background worker that is running which handles the update
        BackgroundWorker _bgCheckForUpdates;

        //Application serial information (needed for the webservice call)
        UserActivationInfo _info;
        #endregion

        #region Constructors
        public Window1()
        {
            InitializeComponent();
            // _info is filled only in Window1_Loaded, and the worker and HandleUpdate read its
            // fields assuming it is set.
            Loaded += Window1_Loaded;
            SetupBackgroundWorker();
            // Pressing the left button anywhere on the window drags it. Any exception from
            // DragMove is ignored so a failed drag cannot crash the window.
            MouseLeftButtonDown += delegate
            {
                try
                {
                    DragMove();
                }
                catch (Exception)
                {
                }
            };
        }

        void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without the license details the service calls cannot be made, so a read failure
                // shows a message and ends the process with exit code -1.
                _info = new SerialEngine("DCS").ReadHiddenFile();
            }
            catch (Exception)
            {
                MessageBox.Show("It was not possible to open the license file.\n\nApplication terminates", "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Environment.Exit(-1);
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns true or false if the background task is running
        /// </summary>
        public bool IsBackgroundTaskRunning
        {
            // Set true at the start of DoWork on the worker thread and false on the completion
            // paths. Nothing in this class reads it.
            get;
            private set;
        }
        #endregion

        #region Protected members
        /// <summary>
        /// Verifies that it's possible to connect to the internet
        /// </summary>
        /// <returns></returns>
        protected bool TestConnection()
        {
            try
            {
                // Probes the license server URL with a 30 second timeout, and only an HTTP 200
                // response counts as connected. Error statuses surface as WebException and also
                // give false, while other exception types reach the caller.
                HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(new GalsavioLicenseServer().Url);
                wReq.Timeout = 30000;
                using (HttpWebResponse resp = (HttpWebResponse)wReq.GetResponse())
                { if (resp.StatusCode != HttpStatusCode.OK) { return false; } }

                return true;
            }
            catch (WebException)
            {
                //No internet connection?
                return false;
            }
        }
        #endregion

        #region Private members - Worker thread
        /// <summary>
        /// Setup the background worker thread
        /// </summary>
        private void SetupBackgroundWorker()
        {
            _bgCheckForUpdates = new BackgroundWorker();

            #region doWork
            // Runs on a thread-pool thread. The result is either an AutoUpdateResult or the caught
            // Exception, which RunWorkerCompleted tells apart by type.
            _bgCheckForUpdates.DoWork += (o, s) =>
            {
                IsBackgroundTaskRunning = true;
                if (!TestConnection())
                {
                    // A failed connection test is reported as a result with
                    // CouldNotReachDestination set, not as an exception, so the completion handler
                    // shows the unreachable-service message.
                    s.Result = new AutoUpdateResult()
                    {
                        CouldNotReachDestination = true
                    };
                    return;
                }

                try
                {
                    // Passes the default system proxy together with the license key, machine ID
                    // and installed version read at load.
                    s.Result = AutoUpdateManager.CheckAutoUpdate(WebProxy.GetDefaultProxy(), _info.LicenseKey, _info.MachineID, _info.CurrentInstalledVersion, true, (List<PluginAutoUpdateInformation>)null);
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    // The user has already seen the message, so storing the exception as the
                    // result only makes the completion handler restore the buttons silently.
                    s.Result = exp;
                }

            };
            #endregion

            #region runWorkCompleted
            // Runs on the UI thread, so it may touch the buttons. The branch order sets priority:
            // an exception first, then expired license, unreachable service, no new version, and
            // only then the update.
            _bgCheckForUpdates.RunWorkerCompleted += (o, s) =>
            {
                if (s.Result is Exception)
                {
                    btn_Close.IsEnabled = true;
                    btn_Update.IsEnabled = true;
                    IsBackgroundTaskRunning = false;
                    return;
                }

                AutoUpdateResult result = s.Result as AutoUpdateResult;

                // A null or non-AutoUpdateResult result shows no message and falls through to
                // re-enable the buttons.
                if (result == null)
                {
                    IsBackgroundTaskRunning = false;
                }
                else if (result.IsLicenseExpired)
                {
                    MessageBox.Show("Your license is expired and can therefor not be updated!", "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (result.CouldNotReachDestination)
                {
                    MessageBox.Show("It was not possible to reach Galsavio Updater Service\n\nPlease verify that you are connected to the Internet and try again", "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (!result.NewVersionExists)
                {
                    MessageBox.Show("No update available!\n\nThis version is fully updated", "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    // HandleUpdate restores the buttons in its own finally block, so this branch
                    // returns without doing it again.
                    HandleUpdate(result);
                    return;
                }

                btn_Close.IsEnabled = true;
                btn_Update.IsEnabled = true;
                IsBackgroundTaskRunning = false;
                return;
            };
            #endregion
        }

        /// <summary>
        /// Called from RunWorkerCompleted, so the download and extraction run on the UI thread and
        /// the window does not respond until they finish.
        /// </summary>
        private void HandleUpdate(AutoUpdateDLL.AutoUpdateResult result)
        {
            AutoUpdateManager mgr = new AutoUpdateManager();
            try
            {
                mgr.HandleDownloadUpdate(WebProxy.GetDefaultProxy(), _info.LicenseKey,
                                        _info.MachineID, _info.CurrentInstalledVersion, result.FileName);

                //Extract zip
                string destPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate");
                // Takes the first .zip found directly in the AutoUpdate folder under the
                // application directory. A missing folder or an empty match throws, and the outer
                // catch shows the error.
                string zipPath = Directory.GetFiles(destPath, "*.zip", SearchOption.TopDirectoryOnly)[0];
                
                ZipLibrary.ZipLibrary.Unzip(zipPath, destPath, true);
                
                //Start the updater application                    
                try
                {
                    // The updater receives one encrypted argument: a fixed name, a newline, then
                    // "Version:" followed by the version from the result.
                    string message = EncryptionDecryption.Encrypt( string.Concat("Galsavio.Communication.Center.Update",
                                                                    "\n", 
                                                                        "Version:",result.Version));

                    // Updater.exe is expected next to this tool in the application base directory.
                    // If it cannot be started, the inner catch shows the error and the tool stays
                    // open.
                    Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), message);

                    //Close the current application
                    Environment.Exit(-1);
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            finally
            {
                // Runs after either catch returns, restoring both buttons and clearing the running
                // flag.
                btn_Close.IsEnabled = true;
                btn_Update.IsEnabled = true;
                IsBackgroundTaskRunning = false;
            }
        }
        #endregion

        #region Event handling
        /// <summary>
        /// This is the 'button' event to start the update application
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                //Make sure we have admin rights
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // Updating requires the current Windows identity to be in the built-in
                // Administrators role. Otherwise an ArgumentException carries the user-facing text
                // to the catch below.
                WindowsPrincipal principle = new WindowsPrincipal(identity);

                if (!principle.IsInRole(WindowsBuiltInRole.Administrator))
                { throw   new ArgumentException("This operation is not possible.\n\nPlease close the application, and start it with administrative rights"); }

                btn_Close.IsEnabled = false;
                btn_Update.IsEnabled = false;
                // Buttons are disabled before the worker starts, which prevents a second run. If
                // anything here throws, the catch enables them again.
                _bgCheckForUpdates.RunWorkerAsync();
            }
            catch (Exception exp)
            {
                btn_Close.IsEnabled = true;
                btn_Update.IsEnabled = true;
                MessageBox.Show(exp.Message, "Galsavio Communication Center - Manual Update Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
        #endregion

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing ends the whole process with exit code -1 instead of only closing the window.
            Environment.Exit(-1);
        }

    }
}
