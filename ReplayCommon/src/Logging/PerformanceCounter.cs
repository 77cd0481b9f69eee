/*
 * Gathers the count, sum, minimum and maximum of recorded long values for a named counter. Every
 * write and the report run under one lock, so a report sees one consistent set of figures. When
 * the flags include CanBeReset, making a report also clears the figures, so each report covers
 * only the values since the previous one.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Replay.Logging
{
    public class PerformanceCounter : IPerformanceCounter
    {
        private readonly object _sync = new object();
        private long _count;
        private long _sum;
        /// <summary>
        /// Minimum and maximum start at the opposite extremes so the first recorded value replaces
        /// both.
        /// </summary>
        private long _min = long.MaxValue;
        private long _max = long.MinValue;

        public PerformanceCounter(string name, string unit, CounterFlags flags)
        {
            Name = name;
            Unit = unit ?? string.Empty;
            Flags = flags;
        }

        public string Name { get; private set; }

        public string Unit { get; private set; }

        public CounterFlags Flags { get; private set; }

        /// <summary>
        /// Read without the lock, so Count and Sum read one after another may come from different
        /// moments.
        /// </summary>
        public long Count
        {
            get { return Interlocked.Read(ref _count); }
        }

        public long Sum
        {
            get { return Interlocked.Read(ref _sum); }
        }

        public void RecordValue(long value)
        {
            lock (_sync)
            {
                _count++;
                _sum += value;
                _min = Math.Min(_min, value);
                _max = Math.Max(_max, value);
            }
        }

        public string Report()
        {
            lock (_sync)
            {
                // Example: values 3 and 5 give count 2, sum 8, min 3, max 5 and average 4; the
                // unit, placed after the sum, is empty when none was given.
                var text = _count == 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0}: no records", Name)
                    : string.Format(CultureInfo.InvariantCulture, "{0}: count {1}, sum {2} {5}, min {3}, max {4}, average {6:0.##}",
                        Name, _count, _sum, _min, _max, Unit, (double)_sum / _count);
                if ((Flags & CounterFlags.CanBeReset) != 0)
                {
                    ResetFigures();
                }

                return text;
            }
        }

        public void Reset()
        {
            lock (_sync)
            {
                ResetFigures();
            }
        }

        private void ResetFigures()
        {
            _count = 0;
            _sum = 0;
            _min = long.MaxValue;
            _max = long.MinValue;
        }
    }
}
