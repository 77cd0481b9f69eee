/*
 * Immutable record of one entry, built when a logger writes it. ToString gives the line, followed
 * by the exception text if there is one, that the factory sends to the console and the file.
 */
using System;
using System.Globalization;

namespace Replay.Logging
{
    /// <summary>
    /// One entry as the targets receive it.
    /// </summary>
    public sealed class LogEntry
    {
        public LogEntry(DateTime time, LogLevel level, string loggerName, string message, Exception exception)
        {
            // The context is read in the constructor, so the entry keeps the context of the flow
            // that created it.
            Context = DiagnosticContext.Describe();
            Time = time;
            Level = level;
            LoggerName = loggerName;
            Message = message;
            Exception = exception;
        }

        public DateTime Time { get; private set; }

        public LogLevel Level { get; private set; }

        public string LoggerName { get; private set; }

        public string Message { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// The nested diagnostic context at the time of the entry, or null.
        /// </summary>
        public string Context { get; private set; }

        public override string ToString()
        {
            // With level Warn and context "Restore" the line reads "... [WARN] name: {Restore}
            // text". With no context the braces and their space are left out.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}",
                Time, Level.ToString().ToUpperInvariant(), LoggerName, Context == null ? string.Empty : "{" + Context + "} ", Message);
            return Exception == null ? line : line + Environment.NewLine + Exception;
        }
    }
}
