/*
 * Data contract of four performance-log settings with a copy constructor;
 * DvmPerformanceLoggingConfiguration builds its stored form from any settings object through that
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Settings of the dedupe engine's performance log.
    /// </summary>
    [DataContract]
    public class DvmPerformanceLoggingSettings
    {
        public DvmPerformanceLoggingSettings()
        {
        }

        /// <summary>
        /// Copies all four members; a null source leaves the defaults of false, a null folder and
        /// zero for both numbers, and the configuration's IsValid rejects that zero interval.
        /// </summary>
        public DvmPerformanceLoggingSettings(DvmPerformanceLoggingSettings settings)
        {
            if (settings != null)
            {
                Enabled = settings.Enabled;
                LogDirectory = settings.LogDirectory;
                SamplingIntervalSeconds = settings.SamplingIntervalSeconds;
                MaxLogFileSizeMegabytes = settings.MaxLogFileSizeMegabytes;
            }
        }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string LogDirectory { get; set; }

        [DataMember]
        public uint SamplingIntervalSeconds { get; set; }

        [DataMember]
        public uint MaxLogFileSizeMegabytes { get; set; }
    }
}
