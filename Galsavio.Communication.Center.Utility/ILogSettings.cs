namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Settings read by LogToFile on every write and size check, so changes take effect without
    /// recreating the logger.
    /// </summary>
    public interface ILogSettings
    {
        /// <summary>
        /// Gets or sets the path to the log file
        /// </summary>
        string LogFilePath { get; set; }

        /// <summary>
        /// Gets or sets the loglevel that should be active
        /// </summary>
        LogLevel LogLevel { get; set; }

        /// <summary>
        /// Gets or sets how big the log file should be
        /// </summary>
        LogFileSize LogFileSize { get; set; }
    }

    /// <summary>
    /// Describes the log levels for the log engine
    /// </summary>
    public enum LogLevel
    {
        Debug, Error, Warning, Info, None,
        DEBUG = Debug, ERROR = Error, WARNING = Warning, INFO = Info, NONE = None, Warn = Warning, Verbose = Debug, Critical = Error, Exceptions = Error
    }

    /// <summary>
    /// Describes the available log sizes
    /// </summary>
    public enum LogFileSize
    {
        /// <summary>
        /// Each limit is in mebibytes, e.g. MB_5 means a file over 5 * 1024 * 1024 = 5,242,880
        /// bytes is cleared.
        /// </summary>
        MB_2, MB_5, MB_10, Unlimited, MB_20
    }
}
