using System;

namespace Replay.Logging
{
    /// <summary>
    /// Writes entries of one named logger; a message is a composite format string with its arguments.
    /// </summary>
    public interface ILogger
    {
        string Name { get; }

        bool IsTraceEnabled { get; }

        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsLoggingEnabled { get; }

        bool IsEnabled(LogLevel level);

        void Log(LogLevel level, string message, params object[] args);

        void LogException(LogLevel level, Exception exception, string message, params object[] args);

        void Trace(string message, params object[] args);

        void Debug(string message, params object[] args);

        void Info(string message, params object[] args);

        void Warn(string message, params object[] args);

        void Error(string message, params object[] args);

        void Fatal(string message, params object[] args);

        void TraceException(Exception exception, string message, params object[] args);

        void DebugException(Exception exception, string message, params object[] args);

        void InfoException(Exception exception, string message, params object[] args);

        void WarnException(Exception exception, string message, params object[] args);

        void ErrorException(Exception exception, string message, params object[] args);

        /// <summary>
        /// Logs an error with its exception; the message is written as given (not formatted).
        /// </summary>
        void ErrorException(string message, Exception exception);

        /// <summary>
        /// Creates a logger of performance counters whose name is formatted from the arguments.
        /// </summary>
        IPerformanceLogger CreatePerformanceLogger(string nameFormat, params object[] args);

        /// <summary>
        /// Runs the action and logs at debug level how long the named operation took.
        /// </summary>
        void WithTimeTracking(string operationName, Action action);

        T WithTimeTracking<T>(string operationName, Func<T> function);
    }
}
