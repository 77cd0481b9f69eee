namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to read the volume images of an agent, as a part of a check of its recovery points.
    /// </summary>
    [DataContract]
    public class AgentVolumesReadCheckJobRequest : ChildBackgroundJobRequest
    {
        public AgentVolumesReadCheckJobRequest()
        {
            VolumeImages = new List<IVolumeImage>();
        }

        [IgnoreDataMember]
        public List<IVolumeImage> VolumeImages { get; set; }

        [DataMember]
        public ReadCheckTargets Targets { get; set; }

        [DataMember]
        public ReadCheckMode ReadCheckMode { get; set; }

        /// <summary>
        /// Gets or sets whether blocks whose records are missing are written as zeroes.
        /// </summary>
        [DataMember]
        public bool NullifyAbsentRecords { get; set; }
    }
}
