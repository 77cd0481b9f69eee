/*
 * Serializable details for dismount events: the agent's id, the mount type, the dismounted
 * volume's display name and the agent's host name.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Mounts;

namespace Replay.Core.Contracts.Events.EventDefinitions.LocalMount
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class LocalDismountEventDetailsInfo : EventDetailsInfo
    {
        public LocalDismountEventDetailsInfo()
        {
        }

        public LocalDismountEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }

        /// <summary>
        /// Chains to the agent-only constructor so the id is added to AgentIds before the mount
        /// fields are set; the parameterless constructor leaves every field at its default.
        /// </summary>
        public LocalDismountEventDetailsInfo(Guid agentId, MountType mountType, string mountedVolumeDisplayName, string agentHostName)
            : this(agentId)
        {
            MountType = mountType;
            MountedVolumeDisplayName = mountedVolumeDisplayName;
            AgentHostName = agentHostName;
        }

        [DataMember]
        public MountType MountType { get; set; }

        [DataMember]
        public string MountedVolumeDisplayName { get; set; }

        [DataMember]
        public string AgentHostName { get; set; }
    }
}
