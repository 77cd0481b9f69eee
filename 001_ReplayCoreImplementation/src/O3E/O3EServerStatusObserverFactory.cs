/*
 * Creates, for each server it is given, an observer whose timer calls the server's session check
 * every 45 seconds, with the first call one interval after creation. The observer keeps the last
 * usable state and logs only when it changes, so a server whose state stays the same produces no
 * log lines. An interlocked flag keeps timer ticks from running the check twice at once. Disposing
 * the observer disposes its timer.
 */
using System;
using System.Threading;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// Watches one storage server: every interval it lets the server open its session again when it was lost and
    /// logs when the server becomes unusable or usable again. Disposing the observer stops it.
    /// </summary>
    public class O3EServerStatusObserverFactory : IO3EServerStatusObserverFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Used both as the delay before the first tick and as the period between ticks.
        /// </summary>
        private static readonly TimeSpan ObservationInterval = TimeSpan.FromSeconds(45);

        public IDisposable Create(IO3EServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            return new Observer(server, ObservationInterval);
        }

        private sealed class Observer : IDisposable
        {
            private readonly IO3EServer _server;
            private readonly Timer _timer;
            /// <summary>
            /// 0 when idle and 1 while a check runs; it is set and cleared only through
            /// Interlocked.
            /// </summary>
            private int _observationIsInProgress;
            /// <summary>
            /// Starts true, so a server that is usable at the first tick logs nothing, and one that
            /// is unusable logs a warning.
            /// </summary>
            private bool _lastUsable = true;

            public Observer(IO3EServer server, TimeSpan interval)
            {
                _server = server;
                _timer = new Timer(state => Observe(), null, interval, interval);
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
            private void Observe()
            {
                // Ticks may overlap; only one observation runs at a time.
                if (Interlocked.CompareExchange(ref _observationIsInProgress, 1, 0) != 0)
                {
                    return;
                }
                try
                {
                    bool usable = _server.ValidateAndFixSessionIfNeeded();
                    if (usable != _lastUsable)
                    {
                        if (usable)
                        {
                            _logger.Info("Server '{0}' is available again.", _server.Configuration.HostName);
                        }
                        else
                        {
                            _logger.Warn("Server '{0}' is unavailable.", _server.Configuration.HostName);
                        }
                    }
                    _lastUsable = usable;
                }
                catch (Exception exception)
                {
                    // A failed check leaves _lastUsable as it was, so the next successful tick
                    // compares against the state from before the failure.
                    _logger.TraceException(exception, "Server observation failed.");
                }
                finally
                {
                    Interlocked.Exchange(ref _observationIsInProgress, 0);
                }
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }
}
