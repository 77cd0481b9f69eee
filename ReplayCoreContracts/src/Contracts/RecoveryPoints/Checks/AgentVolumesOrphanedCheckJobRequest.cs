namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to look for orphaned volume images of an agent (images whose chain lost its base), as a part of a check of
    /// its recovery points.
    /// </summary>
    [DataContract]
    public class AgentVolumesOrphanedCheckJobRequest : ChildBackgroundJobRequest
    {
        public AgentVolumesOrphanedCheckJobRequest()
        {
            VolumeImages = new List<IVolumeImage>();
        }

        [IgnoreDataMember]
        public List<IVolumeImage> VolumeImages { get; set; }

        /// <summary>
        /// Gets or sets whether the orphaned images found are deleted.
        /// </summary>
        [DataMember]
        public bool DeleteOrphaned { get; set; }
    }
}
