using Galsavio.Communication.Center.Core.Process.RunProcessObserver;
using System.Diagnostics;
using Galsavio.Communication.Center.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using DataContractLibrary;

namespace Galsavio.Communication.Center.Core.Process {
    /// <summary>
    /// Runs the configured before, between and after programs of a transfer. Settings must be
    /// assigned before any OnRunProcess call.
    /// </summary>
    public sealed class RunFileProcess : IRunProcessListener {

        /// <summary>
        /// Static and writable; ListenerName returns whatever it holds at the time of the call.
        /// </summary>
        public static string IdentifierName = "Galsavio Run File Process";

        /// <summary>
        /// Constructor
        /// </summary>
        public RunFileProcess() {
             Actions = new List<ProcessListenerAction> {
                new ProcessListenerAction {
                                               Name = "Run File Process"
                                           }
            };
        }

        /// <summary>
        /// Runs the file using the supplied arguments and waits for the process to end until it times out
        /// </summary>
        /// <param name="filePath">Full path to file</param>
        /// <param name="arguments">Arguments supplied to the file</param>
        private void RunProcess(string filePath, string arguments, int milliseconds)
        {
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();

                // Stop the process from opening a new window
                ProcessStartInfo startInfo = new ProcessStartInfo(filePath);
                startInfo.Arguments = arguments;
                // UseShellExecute must be false for CreateNoWindow to take effect. It also means
                // filePath has to be an executable, not a document opened through a file
                // association.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = false;

                // Relative paths used by the program resolve against its own folder rather than
                // this application's.
                startInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
 
                process.StartInfo = startInfo;

                // Start the process
                process.Start();

                // Waith for the process to exit in the timeout time
                process.WaitForExit(milliseconds);

                // WaitForExit returns after the timeout whether or not the program ended. With a
                // timeout of 30000 the program gets 30 seconds before it is killed here.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.Close();
                    throw new InvalidOperationException("Error: The process: " + filePath + " did not complete within the timeout");
                }
                else
                {
                    // Close the process
                    process.Close();
                    process.Dispose();
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrown unchanged so the timeout message reaches the caller instead of being
                // replaced below.
                throw;
            }
            catch (Exception exception)
            {
                // Other failures are logged with the original exception; the caller receives only
                // a generic ArgumentException.
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exception.Message, exception));
                throw new ArgumentException("An error occured while running process");
            }
        }


        #region IRunProcessListener Members

        /// <summary>
        /// OnRunProcess Before
        /// </summary>
        /// <param name="actionToRun"></param>
        /// <param name="parameter"></param>
        public void OnRunProcessBefore(ProcessListenerAction actionToRun, string parameter)
        {
            // The file must exist at call time; parameter becomes the program's command-line
            // arguments.
            if (File.Exists(Settings.RunFileProcessBeforePath))
            {
                this.RunProcess(Settings.RunFileProcessBeforePath, parameter, Settings.RunFileProcessBeforeTimeout);
            }
            else
                throw new InvalidOperationException("Error running file process before transfer - " + Settings.RunFileProcessBeforePath + " does not exist");
        }

        /// <summary>
        /// OnRunProcess Between
        /// </summary>
        /// <param name="actionToRun"></param>
        /// <param name="parameter"></param>
        public void OnRunProcessBetween(ProcessListenerAction actionToRun, string parameter)
        {
            if (File.Exists(Settings.RunFileProcessBetweenPath))
            {
                this.RunProcess(Settings.RunFileProcessBetweenPath, parameter, Settings.RunFileProcessBetweenTimeout);
            }
            else
                throw new InvalidOperationException("Error running file process between transfer - " + Settings.RunFileProcessBetweenPath + " does not exist");
        }

        /// <summary>
        /// OnRunProcess After
        /// </summary>
        /// <param name="actionToRun"></param>
        /// <param name="parameter"></param>
        public void OnRunProcessAfter(ProcessListenerAction actionToRun, string parameter)
        {
            if (File.Exists(Settings.RunFileProcessAfterPath))
            {
                this.RunProcess(Settings.RunFileProcessAfterPath, parameter, Settings.RunFileProcessAfterTimeout);
            }
            else
                throw new InvalidOperationException("Error running file process after transfer - " + Settings.RunFileProcessAfterPath + " does not exist");
        }

        /// <summary>
        /// Returns the listener name
        /// </summary>
        public string ListenerName {
            get { return IdentifierName; }
        }

        /// <summary>
        /// The actions this listener supports
        /// </summary>
        public List<ProcessListenerAction> Actions { get; private set; }

        /// <summary>
        /// Read by every OnRunProcess method; if it is left null, those methods throw
        /// NullReferenceException.
        /// </summary>
        public ServerConfiguration Settings { get; set; }
        #endregion
    }
}
