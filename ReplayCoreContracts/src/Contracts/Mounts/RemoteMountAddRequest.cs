/*
 * Serializable request with what AddRemoteMountItem takes to record a remote mount: the agent and
 * volume image as string ids, the mount type, the mounted volume's names and the remote machine's
 * address.
 */
namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Mounts;

    /// <summary>
    /// Tells the Core of a volume image mounted on another machine.
    /// </summary>
    [DataContract]
    public class RemoteMountAddRequest
    {
        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string VolumeImageId { get; set; }

        [DataMember]
        public MountType MountType { get; set; }

        [DataMember]
        public string MountedVolumeGuidName { get; set; }

        [DataMember]
        public string MountedVolumeDisplayName { get; set; }

        [DataMember]
        public string RemoteMachineIpAddress { get; set; }
    }
}
