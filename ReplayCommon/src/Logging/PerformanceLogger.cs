/*
 * Creates named counters and keeps each one. On disposal it writes every counter's report as a
 * debug entry prefixed with this logger's name, then forgets the counters.
 */
using System.Collections.Generic;

namespace Replay.Logging
{
    internal sealed class PerformanceLogger : IPerformanceLogger
    {
        private readonly ILogger _logger;
        private readonly string _name;
        private readonly List<IPerformanceCounter> _counters = new List<IPerformanceCounter>();

        public PerformanceLogger(ILogger logger, string name)
        {
            _logger = logger;
            _name = name;
        }

        public IPerformanceCounter CreateCounter(string name, string unit = "", CounterFlags flags = CounterFlags.ALL)
        {
            var counter = new PerformanceCounter(name, unit, flags);
            // Locked so that adding a counter and the walk in Dispose never touch the list at
            // once.
            lock (_counters)
            {
                _counters.Add(counter);
            }

            return counter;
        }

        public void Dispose()
        {
            lock (_counters)
            {
                foreach (var counter in _counters)
                {
                    _logger.Debug("{0}: {1}", _name, counter.Report());
                }

                // A counter created after disposal is still added and is reported at the next
                // Dispose.
                _counters.Clear();
            }
        }
    }
}
