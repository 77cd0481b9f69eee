using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// The state of a failover cluster node, with the values of MSCluster_Node.State.
    /// </summary>
    [DataContract(Name = "clusterNodeState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ClusterNodeState
    {
        [EnumMember]
        Unknown = -1,

        [EnumMember]
        Up = 0,

        [EnumMember]
        Down = 1,

        [EnumMember]
        Paused = 2,

        [EnumMember]
        Joining = 3,
    }
}
