using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Reads and changes the dedupe engine's performance-log settings.
    /// </summary>
    public interface IDvmPerformanceLoggingService
    {
        DvmPerformanceLoggingSettings Settings { get; set; }
    }
}
