using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// The stored form of the performance-log settings.
    /// </summary>
    [DataContract]
    public class DvmPerformanceLoggingConfiguration : DvmPerformanceLoggingSettings
    {
        public DvmPerformanceLoggingConfiguration()
        {
        }

        public DvmPerformanceLoggingConfiguration(DvmPerformanceLoggingSettings settings)
            : base(settings)
        {
        }

        /// <summary>
        /// Logging needs a sampling interval, and a folder when it is on.
        /// </summary>
        public bool IsValid()
        {
            return SamplingIntervalSeconds > 0 && (!Enabled || !string.IsNullOrWhiteSpace(LogDirectory));
        }
    }
}
