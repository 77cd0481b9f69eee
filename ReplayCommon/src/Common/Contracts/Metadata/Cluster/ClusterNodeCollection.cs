using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// Nodes of a failover cluster, e.g. the nodes of a Hyper-V cluster that still have to be protected.
    /// </summary>
    public class ClusterNodeCollection : List<ClusterNode>
    {
        public ClusterNodeCollection()
        {
        }

        public ClusterNodeCollection(IEnumerable<ClusterNode> collection)
            : base(collection)
        {
        }
    }
}
