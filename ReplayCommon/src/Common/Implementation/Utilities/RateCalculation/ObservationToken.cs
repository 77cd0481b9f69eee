namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    /// <summary>
    /// Marks one running observation of a <see cref="MultithreadTaskRateCalculator"/>.
    /// </summary>
    public sealed class ObservationToken
    {
        internal ObservationToken(long startTicks)
        {
            StartTicks = startTicks;
        }

        internal long StartTicks { get; private set; }

        internal bool IsFinished { get; set; }
    }
}
