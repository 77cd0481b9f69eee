/*
 * Tracks progress over counted time. Each observation point adds the time since the previous point
 * to the elapsed total, unless a pause is open, and records the latest progress and total work. A
 * pause adds the time up to itself and then stops counting until the next point. All members share
 * one lock, so points, pauses and reads may come from different threads.
 */
using System;

namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    /// <summary>
    /// Counts the time from its start to the last observation point, less the spans between a pause
    /// and the observation point after it; the rate is the last progress over that time.
    /// </summary>
    public sealed class RateCalculator : IRateCalculator
    {
        private readonly object _lock = new object();
        private DateTime _lastTime;
        private DateTime? _pausedAt;
        private TimeSpan _elapsed;
        private double _progress;
        private double _totalWork;

        public RateCalculator(DateTime startTime)
        {
            StartTime = startTime;
            _lastTime = startTime;
        }

        public DateTime StartTime { get; private set; }

        public TimeSpan ElapsedTime
        {
            get
            {
                lock (_lock)
                {
                    return _elapsed;
                }
            }
        }

        public double ProgressPerSecond
        {
            get
            {
                lock (_lock)
                {
                    return Rate;
                }
            }
        }

        public TimeSpan TimeRemaining
        {
            get
            {
                lock (_lock)
                {
                    var rate = Rate;
                    var left = _totalWork - _progress;
                    // Example: 200 of 1000 done in 40 s gives 5 per second and 160 s remaining.
                    // The minimum keeps a huge quotient inside the range that TimeSpan.FromSeconds
                    // accepts.
                    return rate > 0 && left > 0 ? TimeSpan.FromSeconds(Math.Min(left / rate, TimeSpan.MaxValue.TotalSeconds - 1)) : TimeSpan.Zero;
                }
            }
        }

        private double Rate
        {
            get { return _elapsed.TotalSeconds > 0 ? _progress / _elapsed.TotalSeconds : 0; }
        }

        public void AddObservationPoint(DateTime time, double progress, double totalWork)
        {
            lock (_lock)
            {
                // Times at or before the last time add nothing. Example: start at 0 s, a point at
                // 30 s adds 30 s, a pause at 40 s adds 10 s, and a point at 300 s adds nothing,
                // leaving 40 s.
                if (_pausedAt == null && time > _lastTime)
                {
                    _elapsed += time - _lastTime;
                }

                _pausedAt = null;
                _lastTime = time;
                _progress = progress;
                _totalWork = totalWork;
            }
        }

        public void PauseObservation(DateTime time)
        {
            lock (_lock)
            {
                // A second pause before the next point changes nothing.
                if (_pausedAt == null)
                {
                    if (time > _lastTime)
                    {
                        _elapsed += time - _lastTime;
                    }

                    _lastTime = time;
                    _pausedAt = time;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
