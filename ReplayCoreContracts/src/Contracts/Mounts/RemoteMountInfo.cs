/*
 * Serializable view of one remote mount, the type of IRemoteMountItem.MountInfo, holding the
 * item's fields but with the agent, volume image and recovery point as info objects.
 */
namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Mounts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// A volume image mounted on another machine, as shown to the user.
    /// </summary>
    [DataContract]
    public class RemoteMountInfo
    {
        /// <summary>
        /// Leaves every property at its default, MountType included.
        /// </summary>
        public RemoteMountInfo()
        {
        }

        /// <summary>
        /// Presets only MountType; Id and the rest are left for the caller to fill in.
        /// </summary>
        public RemoteMountInfo(MountType mountType)
        {
            MountType = mountType;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public MountType MountType { get; set; }

        [DataMember]
        public string MountedVolumeGuidName { get; set; }

        [DataMember]
        public string MountedVolumeDisplayName { get; set; }

        [DataMember]
        public string RemoteMachineIpAddress { get; set; }

        [DataMember]
        public AgentInfo AgentInfo { get; set; }

        [DataMember]
        public VolumeImageInfo VolumeImageInfo { get; set; }

        [DataMember]
        public RecoveryPointInfo RecoveryPointInfo { get; set; }
    }
}
