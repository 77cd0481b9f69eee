/*
 * Kinds of cluster a machine can belong to. The bare DataContract attribute takes its contract
 * name and namespace from the type and its CLR namespace, unlike the other contracts here.
 */
namespace Replay.Common.Contracts.Metadata.Cluster
{
    using global::System;
    using global::System.Runtime.Serialization;

    /// <summary>
    /// The kind of cluster a machine belongs to.
    /// </summary>
    [DataContract]
    public enum ClusterTypes
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        MicrosoftPhysicalNode = 1,

        [EnumMember]
        MicrosoftSharedNothing = 2,

        [EnumMember]
        MicrosoftHyperV = 3,

        [EnumMember]
        MirrorCluster = 4,

        [EnumMember]
        ReplicationSupportedShared = 5,

        [EnumMember]
        ReplicationSupportedStandard = 6
    }
}
