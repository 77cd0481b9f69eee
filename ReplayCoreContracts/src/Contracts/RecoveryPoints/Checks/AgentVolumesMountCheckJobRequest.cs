namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to mount the volume images of an agent to see that they mount, as a part of a check of its recovery points.
    /// </summary>
    [DataContract]
    public class AgentVolumesMountCheckJobRequest : ChildBackgroundJobRequest
    {
        public AgentVolumesMountCheckJobRequest()
        {
            VolumeImages = new List<IVolumeImage>();
        }

        [IgnoreDataMember]
        public List<IVolumeImage> VolumeImages { get; set; }
    }
}
