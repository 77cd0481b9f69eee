using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// The quorum (witness) volume of a failover cluster.
    /// </summary>
    [DataContract(Name = "clusterQuorumVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterQuorumVolume
    {
        [DataMember(Name = "volumeGuid", Order = 1)]
        public Guid VolumeGuid { get; set; }

        [DataMember(Name = "path", Order = 2)]
        public string Path { get; set; }
    }
}
