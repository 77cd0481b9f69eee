namespace Replay.Logging
{
    /// <summary>
    /// Counts recorded values: how many, their sum, the least and the greatest.
    /// </summary>
    public interface IPerformanceCounter
    {
        string Name { get; }

        string Unit { get; }

        long Count { get; }

        long Sum { get; }

        void RecordValue(long value);

        /// <summary>
        /// Returns a line that states the counter's figures, and resets it where it can be reset.
        /// </summary>
        string Report();

        /// <summary>
        /// Clears the counter's figures.
        /// </summary>
        void Reset();
    }
}
