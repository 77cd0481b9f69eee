/*
 * Declares a session whose Run method yields a sequence of PerformanceSessionResult items.
 */
using System.Collections.Generic;

namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public interface IPerformanceSession
    {
        IEnumerable<PerformanceSessionResult> Run();
    }
}
