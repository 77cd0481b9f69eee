using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The id that one cluster node gave a protected file on a shared volume.
    /// </summary>
    [DataContract(Name = "clusterNodeFileIdInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterNodeFileIdInfo
    {
        [DataMember(Name = "nodeId", Order = 1)]
        public Guid NodeId { get; set; }

        [DataMember(Name = "nodeProtectedFileId", Order = 2)]
        public FileIdInfo NodeProtectedFileId { get; set; }
    }
}
