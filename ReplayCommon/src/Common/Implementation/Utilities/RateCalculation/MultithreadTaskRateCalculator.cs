using System;
using System.Diagnostics;

namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    /// <summary>
    /// The rate of work done by tasks that run side by side: each task wraps a unit of work in an
    /// observation and reports the bytes it moved when it finishes. The rate is the bytes of the
    /// finished observations over the time during which at least one observation was running, so
    /// parallel tasks add up instead of each diluting the others.
    /// </summary>
    public class MultithreadTaskRateCalculator
    {
        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private int _runningObservations;
        private long _busySinceTicks;
        private long _busyTicks;
        private ulong _totalBytes;

        /// <summary>
        /// Bytes per second so far; 0 before any time has been observed.
        /// </summary>
        public double Rate
        {
            get
            {
                lock (_lock)
                {
                    long busyTicks = _busyTicks;
                    if (_runningObservations > 0)
                    {
                        busyTicks += _clock.ElapsedTicks - _busySinceTicks;
                    }

                    double seconds = (double)busyTicks / Stopwatch.Frequency;
                    return seconds > 0 ? _totalBytes / seconds : 0;
                }
            }
        }

        /// <summary>
        /// The bytes of all finished observations.
        /// </summary>
        public ulong TotalBytes
        {
            get
            {
                lock (_lock)
                {
                    return _totalBytes;
                }
            }
        }

        public ObservationToken StartObservation()
        {
            lock (_lock)
            {
                long now = _clock.ElapsedTicks;
                if (_runningObservations == 0)
                {
                    _busySinceTicks = now;
                }

                _runningObservations++;
                return new ObservationToken(now);
            }
        }

        public void FinishObservation(ObservationToken observationToken, ulong bytes)
        {
            if (observationToken == null)
            {
                throw new ArgumentNullException(nameof(observationToken));
            }

            lock (_lock)
            {
                if (observationToken.IsFinished)
                {
                    throw new InvalidOperationException("The observation has already been finished.");
                }

                observationToken.IsFinished = true;
                _totalBytes += bytes;
                _runningObservations--;
                if (_runningObservations == 0)
                {
                    _busyTicks += _clock.ElapsedTicks - _busySinceTicks;
                }
            }
        }
    }
}
