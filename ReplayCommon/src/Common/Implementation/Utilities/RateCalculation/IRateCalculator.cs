using System;

namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    /// <summary>
    /// The rate of a job's progress, from the points of progress observed over time.
    /// </summary>
    public interface IRateCalculator : IDisposable
    {
        /// <summary>
        /// When the calculator was created.
        /// </summary>
        DateTime StartTime { get; }

        /// <summary>
        /// The time observed so far, the paused spans left out.
        /// </summary>
        TimeSpan ElapsedTime { get; }

        /// <summary>
        /// The progress per second over <see cref="ElapsedTime"/>.
        /// </summary>
        double ProgressPerSecond { get; }

        /// <summary>
        /// The time that the work left takes at <see cref="ProgressPerSecond"/>; zero while no rate is known.
        /// </summary>
        TimeSpan TimeRemaining { get; }

        void AddObservationPoint(DateTime time, double progress, double totalWork);

        /// <summary>
        /// Stops counting time from <paramref name="time"/> until the next observation point.
        /// </summary>
        void PauseObservation(DateTime time);
    }
}
