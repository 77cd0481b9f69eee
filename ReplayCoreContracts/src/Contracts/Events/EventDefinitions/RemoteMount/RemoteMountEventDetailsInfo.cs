using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.RemoteMount
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RemoteMountEventDetailsInfo : EventDetailsInfo
    {
        public RemoteMountEventDetailsInfo()
        {
        }

        /// <summary>
        /// Details of a mount on (or a disconnection of) the machine at the address.
        /// </summary>
        public RemoteMountEventDetailsInfo(string remoteMachineIpAddress, string mountType, string mountedVolumeDisplayName)
        {
            RemoteMachineIpAddress = remoteMachineIpAddress;
            MountType = mountType;
            MountedVolumeDisplayName = mountedVolumeDisplayName;
        }

        /// <summary>
        /// Details naming the agent whose mounts were disconnected.
        /// </summary>
        public RemoteMountEventDetailsInfo(Guid agentId, string agentDisplayName)
        {
            AgentIds.Add(agentId);
            AgentDisplayName = agentDisplayName;
        }

        /// <summary>
        /// Details naming the repository whose mounts were disconnected.
        /// </summary>
        public RemoteMountEventDetailsInfo(Guid repositoryId)
        {
            RepositoryId = repositoryId;
        }

        [DataMember]
        public string RemoteMachineIpAddress { get; set; }

        /// <summary>
        /// The mount type, in words.
        /// </summary>
        [DataMember]
        public string MountType { get; set; }

        [DataMember]
        public string MountedVolumeDisplayName { get; set; }
    }
}
