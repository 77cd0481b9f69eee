using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// The transfer counts its bytes and queue lengths as unsigned values; the counters take them here.
    /// </summary>
    internal static class PerformanceCounterExtensions
    {
        public static void RecordValue(this IPerformanceCounter counter, ulong value)
        {
            counter.RecordValue(value > long.MaxValue ? long.MaxValue : (long)value);
        }
    }
}
