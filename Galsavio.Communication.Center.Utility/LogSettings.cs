using System;
using System.IO;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Log settings held in memory
    /// </summary>
    public class LogSettings : ILogSettings
    {
        /// <summary>
        /// Defaults: Logger.txt in the current directory, Error level, 20 MB
        /// </summary>
        public LogSettings()
            : this(Path.Combine(Environment.CurrentDirectory, "Logger.txt"), LogLevel.Error, LogFileSize.MB_20)
        {
        }

        public LogSettings(string logFilePath, LogLevel logLevel, LogFileSize logFileSize)
        {
            LogFilePath = logFilePath;
            LogLevel = logLevel;
            LogFileSize = logFileSize;
        }

        public string LogFilePath { get; set; }

        public LogLevel LogLevel { get; set; }

        public LogFileSize LogFileSize { get; set; }
    }
}
