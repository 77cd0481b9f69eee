/*
 * Turns O3E operations into a pair of debug log lines: one when the operation starts and one with
 * its elapsed milliseconds when the returned handle is disposed. Both entry points build a message
 * string and wrap it in a private TimedOperation that owns the stopwatch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Logging;

namespace Replay.Common.O3E.Phantom.Implementation.Diagnostic
{
    /// <summary>
    /// Reports timed O3E operations to the diagnostics log: a message when the operation starts, and its duration
    /// when the returned object is disposed.
    /// </summary>
    public class O3EDiagnosticsMessageProcessor : IO3EDiagnosticsMessageProcessor
    {
        /// <summary>
        /// A single static logger shared by every instance and every TimedOperation.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetLogger("Diagnostics.O3E");

        public IDisposable SendCustomMessage(string format, params object[] args)
        {
            // With null or no args, the format is logged verbatim and is never passed to
            // string.Format, so braces in it are not treated as placeholders.
            var message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            return new TimedOperation(message);
        }

        public IDisposable SendMessage<TOperation>(OperationTypes operationType, string hostName, ulong size) where TOperation : DataProcessingOperation, new()
        {
            // The message names the operation's class, the operation type, the host in quotes and
            // the size; a size of 4096 ends the message with ", 4096 bytes".
            return new TimedOperation(string.Format(CultureInfo.InvariantCulture, "{0} ({1}) on '{2}', {3} bytes",
                typeof(TOperation).Name, operationType, hostName, size));
        }

        private sealed class TimedOperation : IDisposable
        {
            private readonly string _message;
            /// <summary>
            /// The stopwatch starts when the field initializes, just before the constructor's start
            /// message, so the reported time includes that log call.
            /// </summary>
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            /// <summary>
            /// Guards Dispose so that only the first call logs a finish line.
            /// </summary>
            private bool _disposed;

            public TimedOperation(string message)
            {
                _message = message;
                Logger.Debug("Started: {0}", message);
            }

            public void Dispose()
            {
                // A second Dispose returns here, so a handle disposed twice does not log its
                // duration twice.
                if (_disposed)
                    return;
                _disposed = true;
                Logger.Debug("Finished in {0} ms: {1}", _stopwatch.ElapsedMilliseconds, _message);
            }
        }
    }
}
