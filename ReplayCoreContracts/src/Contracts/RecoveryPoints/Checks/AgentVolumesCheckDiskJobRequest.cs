namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to check the volume images of an agent with chkdsk (or to mount them, or to look for orphans), as a part of a check.
    /// </summary>
    [DataContract]
    public class AgentVolumesCheckDiskJobRequest : ChildBackgroundJobRequest
    {
        public AgentVolumesCheckDiskJobRequest()
        {
            VolumeImages = new List<IVolumeImage>();
        }

        [IgnoreDataMember]
        public List<IVolumeImage> VolumeImages { get; set; }
    }
}
