using System;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Kind of a log message.
    /// </summary>
    public enum LogType
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Detail of a log message; a higher level is more detailed, and None is always logged.
    /// </summary>
    public enum LogLevel
    {
        None,
        Verbose
    }

    /// <summary>
    /// Receives the messages of printing tasks.
    /// </summary>
    public interface ILogger
    {
        void Log(string message, LogType logType, LogLevel logLevel);
    }

    /// <summary>
    /// Log message raised by the printing task processor.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string logMessage, LogType logType, LogLevel logLevel)
        {
            LogMessage = logMessage;
            LogType = logType;
            LogLevel = logLevel;
        }

        public string LogMessage { get; private set; }
        public LogType LogType { get; private set; }
        public LogLevel LogLevel { get; private set; }
    }
}
