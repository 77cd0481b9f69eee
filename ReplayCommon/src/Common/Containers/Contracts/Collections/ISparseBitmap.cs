namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A bitmap that keeps only the runs of set bits, for large and mostly empty volumes.
    /// </summary>
    public interface ISparseBitmap : IBitmap
    {
        /// <summary>Number of runs of set bits.</summary>
        int ExtentsCount { get; }
    }
}
