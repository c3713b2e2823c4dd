namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Describes a log interface
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Logs a message
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">Event argument</param>
        void Log(object sender, LogEventArgs e);
    }
}
