using System;
using System.Threading;

using Replay.Logging;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Base of a cached value that is refreshed by an action. A refresh runs one at a time: a caller that asks while
    /// another refresh is running waits for it and uses its result instead of running the action again. The
    /// continuation of each call runs after the refresh, outside the lock.
    /// </summary>
    public abstract class CachedActionBase : IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _invokeLock = new object();
        private int _runningCount;

        protected static ILogger Logger
        {
            get { return _logger; }
        }

        /// <summary>
        /// Runs the refresh action unless a refresh that was already running when this call came has just finished,
        /// then runs the continuation.
        /// </summary>
        protected void Invoke(Action action, Action continuation)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var joinedRunning = Interlocked.Increment(ref _runningCount) > 1;
            try
            {
                lock (_invokeLock)
                {
                    if (!joinedRunning)
                    {
                        action();
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _runningCount);
            }

            if (continuation != null)
            {
                continuation();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
