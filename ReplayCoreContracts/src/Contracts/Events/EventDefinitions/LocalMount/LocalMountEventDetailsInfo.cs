/*
 * Serializable details for a recovery point mount: the agent added to AgentIds, the mount job's
 * id, and the mounted volume names as one comma-separated string.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.LocalMount
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class LocalMountEventDetailsInfo : EventDetailsInfo
    {
        public LocalMountEventDetailsInfo()
        {
        }

        public LocalMountEventDetailsInfo(Guid agentId, Guid jobId, string volumeNames)
        {
            AgentIds.Add(agentId);
            JobId = jobId;
            // The string is stored as given, with no splitting or checking.
            VolumeNames = volumeNames;
        }

        /// <summary>
        /// The names of the volumes mounted, separated by commas.
        /// </summary>
        [DataMember]
        public string VolumeNames { get; set; }
    }
}
