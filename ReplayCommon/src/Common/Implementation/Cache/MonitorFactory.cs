/*
 * Hands the cache change monitors that each fire once, when a timer set to the given period runs
 * out. A fired monitor tells the cache its entry changed. No later signal comes from it.
 */
using System;
using System.Globalization;
using System.Runtime.Caching;
using System.Threading;
using Replay.Common.Contracts.Cache;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Creates change monitors that signal a change once their period has passed.
    /// </summary>
    public class MonitorFactory : IMonitorFactory
    {
        public ChangeMonitor Create(TimeSpan period)
        {
            return new TimerChangeMonitor(period);
        }

        private sealed class TimerChangeMonitor : ChangeMonitor
        {
            private readonly string _uniqueId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            private readonly Timer _timer;

            public TimerChangeMonitor(TimeSpan period)
            {
                // A negative period is made zero, so the monitor fires at once. Timer rejects
                // negative due times other than infinite.
                if (period < TimeSpan.Zero)
                {
                    period = TimeSpan.Zero;
                }

                // The timer is made stopped and is only started after InitializationComplete. Even
                // a zero period then calls OnChanged on a monitor that is already fully set up.
                _timer = new Timer(state => OnChanged(null), null, Timeout.Infinite, Timeout.Infinite);
                InitializationComplete();
                // An infinite repeat makes the callback run a single time.
                _timer.Change(period, Timeout.InfiniteTimeSpan);
            }

            public override string UniqueId
            {
                get { return _uniqueId; }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The timer is the only resource the monitor holds. Disposing it stops a
                    // pending callback from firing later.
                    _timer.Dispose();
                }
            }
        }
    }
}
