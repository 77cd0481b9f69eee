namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    /// <summary>
    /// The result of one test of a performance session. The session is declared only; nothing runs one.
    /// </summary>
    public class PerformanceSessionResult
    {
    }
}
