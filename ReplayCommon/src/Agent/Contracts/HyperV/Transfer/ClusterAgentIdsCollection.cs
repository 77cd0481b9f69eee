using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.Transfer
{
    /// <summary>
    /// The ids (as text) of the protected nodes of a Hyper-V cluster, sent with a snapshot request of a clustered machine.
    /// </summary>
    [CollectionDataContract(Name = "clusterAgentIdsCollection", ItemName = "clusterAgentId", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterAgentIdsCollection : List<string>
    {
        public ClusterAgentIdsCollection()
        {
        }

        public ClusterAgentIdsCollection(IEnumerable<string> ids)
            : base(ids)
        {
        }
    }
}
