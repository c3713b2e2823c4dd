using System;
using System.Diagnostics;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Writes start-up and service steps to the trace listeners (system.diagnostics in the program's .config).
    /// </summary>
    public static class DebugLogWriter
    {
        private static bool _traceLoggingEnabled;

        public static void EnableTraceLogging(bool enabled)
        {
            _traceLoggingEnabled = enabled;
        }

        public static void WriteLog(string message)
        {
            WriteLog(message, false);
        }

        /// <summary>
        /// Writes when trace logging is enabled, or always when force is true
        /// </summary>
        public static void WriteLog(string message, bool force)
        {
            if (force || _traceLoggingEnabled)
            {
                Trace.WriteLine("[" + DateTime.Now.ToString() + "] " + message);
                Trace.Flush();
            }
        }
    }
}
