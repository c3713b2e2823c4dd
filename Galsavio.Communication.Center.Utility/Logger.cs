/*
 * Provides one process-wide logger that filters messages by a configured level and forwards those
 * that pass to every attached observer through a private event. Settings live in a static field,
 * and LogMessage installs default LogSettings on first use if none were set. LogEventArgs carries
 * a message's level, text, optional exception and creation time, and formats them as one line.
 */
using System;

namespace Galsavio.Communication.Center.Utility
{
   
    public sealed class Logger
    {
        private delegate void LogEventHandler(object sender, LogEventArgs e);

        /// <summary>
        /// Observers are combined into this multicast event; each passing message calls them in
        /// attach order on the caller's thread.
        /// </summary>
        private event LogEventHandler Log;

        /// <summary>
        /// Static although the logger is a singleton, so it is shared by every access through
        /// Instance.
        /// </summary>
        private static ILogSettings _logSettings;

        // Private constructor so the class can never be instantiated from
        // outside the class.
        private Logger()
        {
        }

        // The Logger instance that will be returned.
        private static readonly Logger instance = new Logger();

        // Supply the Logger instance through a static property.
        public static Logger Instance
        {
            get { return instance; }
        }

        public void SetLogSettings(ILogSettings settings)
        {
            // Null is rejected, so once settings are set explicitly LogMessage never replaces them
            // with defaults.
            if(settings == null)
                throw new ArgumentException("Log settings is null");

            _logSettings = settings;
        }

        public ILogSettings GetLogSettings()
        {
            // When nothing is set, a fresh LogSettings is returned on each call without being
            // stored, so changing it does not affect filtering.
            if (_logSettings != null)
                return _logSettings;
            else
                return new LogSettings();
        }

        private void OnLog(LogEventArgs e)
        {
            // With no observer attached, messages are dropped silently.
            if (Log != null)
            {
                // Invokes the delegates. 
                Log(this, e);
            }
        }

        public void LogMessage(LogEventArgs log)
        {
            // Defaults are stored on first use, so a later GetLogSettings returns this same
            // object.
            if (_logSettings == null)
                _logSettings = new LogSettings();
            
            // The configured level is a minimum. Warning passes Warning and Error but drops Info
            // and None, and None and Debug pass everything.
            switch(_logSettings.LogLevel)
            {
                case LogLevel.Debug:
                case LogLevel.None:
                    OnLog(log);
                    break;
                // Everything except None passes, Debug included.
                case LogLevel.Info:
                    if(log.LogLevel != LogLevel.None)
                         OnLog(log);
                    break;
                // Only None and Info are excluded, so Debug messages still pass at this level.
                case LogLevel.Warning:
                    if(log.LogLevel != LogLevel.None && log.LogLevel != LogLevel.Info)
                        OnLog(log);
                    break;
                // Only Error passes; Warning, Info, Debug and None are dropped.
                case LogLevel.Error:
                    if(log.LogLevel == LogLevel.Error)
                        OnLog(log);
                    break;
            }
        }

        public void Attach(ILog observer)
        {
            // Attaching the same observer twice subscribes it twice, so it gets each message
            // twice; Detach removes one subscription.
            Log += observer.Log;
        }

        public void Detach(ILog observer)
        {
            Log -= observer.Log;
        }

    }
    public class LogEventArgs : EventArgs
    {
        private LogLevel _logLevel;
        private string _message;
        private Exception _exception;
        private DateTime _date;
        public LogEventArgs(LogLevel logLevel, string message, Exception exception = null)
        {
            this._logLevel = logLevel;
            this._message = message;
            this._exception = exception;
            // Stamped with local time when the message is created, not when an observer writes it.
            this._date = DateTime.Now;
        }
        public LogLevel LogLevel
        {
            get { return _logLevel; }
            internal set { _logLevel = value; }
        }
        internal string Message
        {
            get { return _message; }
            set { _message = value; }
        }
        internal Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }
        internal DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }
        internal string SeverityString
        {
            get
            {
                // By value: the enum holds other names of the same values (DEBUG, Verbose, ...)
                return new[] { "Debug", "Error", "Warning", "Info", "None" }[(int)LogLevel];
            }
        }

        public override string ToString()
        {
            // E.g. "<date> - Error - Disk full - " followed by the exception text, or nothing when
            // there is no exception.
            return Date + " - " + SeverityString + " - " + Message + " - " + (Exception != null ? Exception.ToString() : string.Empty);
        }
    }
}
