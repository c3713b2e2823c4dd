/*
 * Writes log entries as UTF-8 text appended to the file named by the supplied settings, and keeps
 * that file bounded in size. A timer checks the file's length every ten seconds and only raises a
 * flag when it exceeds the configured limit. The next Log call, under a lock shared by all
 * instances, deletes the file before appending, so the entry after a trip starts a fresh file.
 * Each entry is a severity line, followed, when the logger's level is Debug, by details of the
 * exception and each nested inner exception, all stamped with the entry's date.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;

namespace Galsavio.Communication.Center.Utility
{
    public class LogToFile : ILog
    {
        private static string _loggerPath = Path.Combine(Environment.CurrentDirectory, "Logger.txt");
        /// <summary>
        /// Static, so every instance serializes its writes on the same lock; Monitor locks are
        /// reentrant, so AppendInnerExceptions can take it again while Log already holds it.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// Set by the timer thread and read and cleared by Log, so volatile keeps each thread
        /// seeing the other's writes.
        /// </summary>
        private volatile bool _deleteLogFile = false;
        private ILogSettings _settings;
        private System.Threading.Timer _checkLogSizeTimer;

        public LogToFile(ILogSettings settings)
        {
            _settings = settings;
            // The first check runs ten seconds after construction, then every ten seconds.
            _checkLogSizeTimer = new Timer(new TimerCallback(CheckLoggerFileSize), null, 10000, 10000);
        }

        /// <summary>
        /// Check the current size of the logger file
        /// </summary>
        /// <param name="eventState">the state of the event</param>
        private void CheckLoggerFileSize(object eventState)
        {
            // Pausing the timer while the check runs keeps callbacks from overlapping; the finally
            // block restarts it even when the check throws.
            _checkLogSizeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                if (_settings != null)
                {
                    if (!_deleteLogFile && File.Exists(_settings.LogFilePath))
                    {
                        FileInfo fileInfo = new FileInfo(_settings.LogFilePath);
                        // Thresholds are in bytes, e.g. MB_5 is 5 * 1024 * 1024 = 5,242,880, so a
                        // 5,242,881-byte file trips the flag. Unlimited, or any other value,
                        // matches no case and never trips it.
                        switch (_settings.LogFileSize)
                        {
                            case (LogFileSize.MB_2):
                                if (fileInfo.Length > (2 * 1024) * 1024)
                                    _deleteLogFile = true;
                                break;
                            case (LogFileSize.MB_5):
                                if (fileInfo.Length > (5 * 1024) * 1024)
                                    _deleteLogFile = true;
                                break;
                            case (LogFileSize.MB_10):
                                if (fileInfo.Length > (10 * 1024) * 1024)
                                    _deleteLogFile = true;
                                break;
                            case (LogFileSize.MB_20):
                                if (fileInfo.Length > (20 * 1024) * 1024)
                                    _deleteLogFile = true;
                                break;
                        }
                    }
                }
            }
            catch
            {
                //Dont do anything
            }
            finally
            {
                _checkLogSizeTimer.Change(10000, 10000);
            }
        }

        /// <summary>
        /// Appends one block for an exception, then recurses into its inner exception, so three
        /// nested exceptions give three blocks from outermost to innermost; the same builder is
        /// returned.
        /// </summary>
        private StringBuilder AppendInnerExceptions(StringBuilder builder, Exception e, DateTime date)
        {
            lock (lockObject)
            {
                string preInfo = "[" + date.ToString() + "] ";
                
                if (e != null)
                {
                    builder.Append(
                    preInfo + "Inner Exception Type: " + e.GetType().ToString() + Environment.NewLine
                    + preInfo + "Inner Exception Message: " + e.Message + Environment.NewLine
                    + preInfo + "Inner Exception Stacktrace: " + e.StackTrace + Environment.NewLine
                    + preInfo + "Inner Exception Helplink: " + e.HelpLink + Environment.NewLine
                    + preInfo + "Inner Exception Source: " + e.Source + Environment.NewLine);
                }
                    if (e.InnerException != null)
                    {
                        return AppendInnerExceptions(builder, e.InnerException, date);
                    }
                    else
                        return builder;
                
            }
        }

        public void Log(object sender, LogEventArgs e)
        {
            lock (lockObject)
            {
                StringBuilder builder = new StringBuilder();

                builder.Append("[" + e.Date.ToString() + "] Log Severity - " + e.SeverityString + ": " + e.Message + Environment.NewLine);
                string preInfo = "[" + e.Date.ToString() + "] ";

                //Log all levels of exceptions
                if (e.Exception != null
                    && Logger.Instance.GetLogSettings().LogLevel == LogLevel.Debug)
                {
                    // Exception details are added only when the logger's active level is Debug
                    // (also spelled Verbose); at other levels only the message line is written.
                    builder.Append(
                        preInfo + "Exception type: " + e.Exception.GetType().ToString() + Environment.NewLine
                        + preInfo + "Exception: " + e.Exception.Message + Environment.NewLine
                        + preInfo + "Exception Stacktrace: " + e.Exception.StackTrace + Environment.NewLine
                        + preInfo + "Exception Helplink: " + e.Exception.HelpLink + Environment.NewLine
                        + preInfo + "Exception Source: " + e.Exception.Source + Environment.NewLine);

                    //Add innerexceptions
                    if (e.Exception.InnerException != null)
                        builder = AppendInnerExceptions(builder, e.Exception.InnerException, e.Date);
                }

                try
                {
                    //Delete te logger file
                    if (_deleteLogFile)
                    {
                        // Deleting before the write means the new entry begins the fresh file; if
                        // the delete throws, the flag stays set and the delete is retried on the
                        // next call.
                        File.Delete(_settings.LogFilePath);

                        _deleteLogFile = false;
                    }

                    //Check that the directory exists
                    if (!Directory.Exists(new FileInfo(_settings.LogFilePath).DirectoryName))
                        Directory.CreateDirectory(new FileInfo(_settings.LogFilePath).DirectoryName);

                    //Write the log to the file
                    byte[] outputBuffer = Encoding.UTF8.GetBytes(builder.ToString());
                    // Append mode creates the file when it is missing; any failure here drops the
                    // entry silently through the catch below.
                    FileStream fs = new FileStream(_settings.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.Write, 8192, FileOptions.Asynchronous);
                    fs.Write(outputBuffer, 0, outputBuffer.Length);
                    if (fs != null)
                    { fs.Close(); fs.Dispose(); }

                }
                catch
                {
                    //Ignore error. We dont want to generate more error because of logging but it's not a fatal error
                }
            }
        }
    }
}
