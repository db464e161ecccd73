namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// The log level assignable to messages
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Do not log anything.
        /// </summary>
        LogNone = 0, // 0
        /// <summary>
        /// Log an error.
        /// </summary>
        Error = 1,
        /// <summary>
        /// Log a debug message.
        /// </summary>
        Debug = 2,
        /// <summary>
        /// Log an information text.
        /// </summary>
        Information = 4,
        /// <summary>
        /// Log all above messages.
        /// </summary>
        All = 65535,
        // The names the other layers use for the same levels.
        Info = Information,
        JCM_INFO = Information,
        JCM_ERROR = Error,
        FATAL = Error
    }

    /// <summary>
    /// Contract for the application's logger. ApplicationLogLevel is the only setting with a public
    /// setter. The two rotation limits have getters only and change together through
    /// UpdateLogSettings. The LogLevel values 1, 2 and 4 are separate bits. All is 65535, which has
    /// every one of those bits set, so a bitwise test against All matches each level. LogNone is 0
    /// and shares no bit with any of them.
    /// </summary>
    public interface ILogManager
    {
        /// <summary>
        /// Gets or sets ApplicationLogLevel.
        /// </summary>
        LogLevel ApplicationLogLevel { get; set; }

        /// <summary>
        /// Gets the integer setting for the number of log files to keep
        /// </summary>
        int MaximumLogFilesToKeep { get; }

        /// <summary>
        /// Gets the integer setting for the maximum log file size
        /// </summary>
        int MaximumSizeOfTheLog { get; }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="fLogPriorityLevel">The log level</param>
        /// <param name="fMessage">The message to log</param>
        void LogMessage(LogLevel fLogPriorityLevel, string fMessage);

        /// <summary>
        /// Stop all logging
        /// </summary>
        void Close();

        /// <summary>
        /// Change settings for the logging.
        /// </summary>
        /// <param name="fMaximumLogFilesToKeep">
        /// The number of log files to keep before deleting old ones.
        /// </param>
        /// <param name="fMaximumSizeOfTheLog">
        /// The maximum size of the log file before it is rolled over.
        /// </param>
        void UpdateLogSettings(int fMaximumLogFilesToKeep, int fMaximumSizeOfTheLog);
    }
}
