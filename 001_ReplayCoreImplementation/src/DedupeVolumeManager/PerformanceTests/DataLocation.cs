/*
 * Enumerates kinds of data location. None is 0, and the rest take implicit values 1 through 6.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public enum DataLocation
    {
        None = 0,
        File,
        MemoryZero,
        MemoryRandom,
        MemoryRepeatedPattern,
        Dvm,
        Null
    }
}
