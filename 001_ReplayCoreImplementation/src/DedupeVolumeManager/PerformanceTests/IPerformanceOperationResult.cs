/*
 * Exposes two read-only totals: a signed operation count and an unsigned amount of transferred
 * data.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public interface IPerformanceOperationResult
    {
        long OperationsCompleted { get; }
        ulong DataTransferred { get; }
    }
}
