/*
 * Each logging method passes a level, an optional exception and the message with its arguments to
 * Write. Write drops entries the factory doesn't enable, then builds a LogEntry and hands it to
 * the factory. The factory is asked about enabling on every call, so level and filter changes
 * there take effect at once. Time tracking wraps a delegate in a stopwatch and logs the elapsed
 * time at debug level.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Replay.Logging
{
    /// <summary>
    /// A named logger that hands its entries to the factory's targets.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly LoggerFactory _factory;

        /// <summary>
        /// Only the factory constructs loggers, so each name maps to the one instance it caches.
        /// </summary>
        internal Logger(LoggerFactory factory, string name)
        {
            _factory = factory;
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsTraceEnabled
        {
            get { return IsEnabled(LogLevel.Trace); }
        }

        public bool IsDebugEnabled
        {
            get { return IsEnabled(LogLevel.Debug); }
        }

        public bool IsInfoEnabled
        {
            get { return IsEnabled(LogLevel.Info); }
        }

        /// <summary>
        /// Same test as IsTraceEnabled: true only when trace entries of this logger would be
        /// written.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get { return IsEnabled(LogLevel.Trace); }
        }

        public bool IsEnabled(LogLevel level)
        {
            return _factory.IsEnabled(Name, level);
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            Write(level, null, message, args);
        }

        public void LogException(LogLevel level, Exception exception, string message, params object[] args)
        {
            Write(level, exception, message, args);
        }

        public void Trace(string message, params object[] args)
        {
            Write(LogLevel.Trace, null, message, args);
        }

        public void Debug(string message, params object[] args)
        {
            Write(LogLevel.Debug, null, message, args);
        }

        public void Info(string message, params object[] args)
        {
            Write(LogLevel.Info, null, message, args);
        }

        public void Warn(string message, params object[] args)
        {
            Write(LogLevel.Warn, null, message, args);
        }

        public void Error(string message, params object[] args)
        {
            Write(LogLevel.Error, null, message, args);
        }

        public void Fatal(string message, params object[] args)
        {
            Write(LogLevel.Fatal, null, message, args);
        }

        public void TraceException(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Trace, exception, message, args);
        }

        public void DebugException(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Debug, exception, message, args);
        }

        public void InfoException(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Info, exception, message, args);
        }

        public void WarnException(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Warn, exception, message, args);
        }

        public void ErrorException(Exception exception, string message, params object[] args)
        {
            Write(LogLevel.Error, exception, message, args);
        }

        public void ErrorException(string message, Exception exception)
        {
            // Null arguments make Format return the message unchanged, so braces in it are written
            // literally.
            Write(LogLevel.Error, exception, message, null);
        }

        public IPerformanceLogger CreatePerformanceLogger(string nameFormat, params object[] args)
        {
            // The name is formatted like a message: ("Copy {0}", 3) gives "Copy 3".
            return new PerformanceLogger(this, Format(nameFormat, args));
        }

        public void WithTimeTracking(string operationName, Action action)
        {
            // The action is wrapped as a function returning null, so both overloads share one
            // timing path.
            WithTimeTracking<object>(operationName, () =>
            {
                action();
                return null;
            });
        }

        public T WithTimeTracking<T>(string operationName, Func<T> function)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return function();
            }
            finally
            {
                // In finally, so the time is logged even when the function throws; the exception
                // still propagates.
                Debug("{0} took {1}.", operationName, stopwatch.Elapsed);
            }
        }

        private void Write(LogLevel level, Exception exception, string message, object[] args)
        {
            // Checked before formatting, so a disabled level costs no string.Format.
            if (!IsEnabled(level))
            {
                return;
            }

            // DateTime.Now is local time, and the entry line shows it unconverted.
            _factory.Write(new LogEntry(DateTime.Now, level, Name, Format(message, args), exception));
        }

        /// <summary>
        /// The invariant culture makes numbers and dates format the same on every machine.
        /// </summary>
        internal static string Format(string message, object[] args)
        {
            if (message == null)
            {
                return string.Empty;
            }

            if (args == null || args.Length == 0)
            {
                return message;
            }

            try
            {
                // ("Read {0} of {1}", 5) throws FormatException because index 1 has no argument,
                // so the text written is "Read {0} of {1} [5]".
                return string.Format(CultureInfo.InvariantCulture, message, args);
            }
            catch (FormatException)
            {
                // A message whose placeholders don't fit its arguments is still written, with them appended.
                return message + " [" + string.Join(", ", args) + "]";
            }
        }
    }
}
