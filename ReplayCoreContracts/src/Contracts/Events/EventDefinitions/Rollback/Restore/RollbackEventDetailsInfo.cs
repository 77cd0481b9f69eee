/*
 * Serializable restore details: the volume names as one string, the recovery point time and the
 * machines involved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Restore
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RollbackEventDetailsInfo : EventDetailsInfo
    {
        public RollbackEventDetailsInfo()
        {
        }

        public RollbackEventDetailsInfo(string volumeNames, DateTime recoveryPointTime, AgentIdsCollection agentIds)
        {
            VolumeNames = volumeNames;
            RecoveryPointTime = recoveryPointTime;
            // AgentIds is inherited. Unlike the remount details, this constructor takes a whole
            // collection, so a restore can name several machines.
            AgentIds = agentIds;
        }

        [DataMember]
        public string VolumeNames { get; set; }

        [DataMember]
        public DateTime RecoveryPointTime { get; set; }
    }
}
