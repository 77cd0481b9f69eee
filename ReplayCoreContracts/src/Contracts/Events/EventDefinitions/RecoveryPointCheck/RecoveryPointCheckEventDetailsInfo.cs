using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RecoveryPointCheckEventDetailsInfo : EventDetailsInfo
    {
        public RecoveryPointCheckEventDetailsInfo()
        {
        }

        public RecoveryPointCheckEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }

        public RecoveryPointCheckEventDetailsInfo(Guid agentId, Guid jobId)
            : this(agentId)
        {
            JobId = jobId;
        }

        /// <summary>
        /// The name of the check that was run or skipped.
        /// </summary>
        [DataMember]
        public string CheckJobName { get; set; }

        /// <summary>
        /// The volumes concerned (or the reasons they were skipped).
        /// </summary>
        [DataMember]
        public string VolumeNames { get; set; }
    }
}
