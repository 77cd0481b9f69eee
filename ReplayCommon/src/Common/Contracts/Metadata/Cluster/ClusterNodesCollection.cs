/*
 * List of cluster nodes serialized as a collection contract named clusterNodes; the second
 * constructor copies the given nodes into the new list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    [CollectionDataContract(Name = "clusterNodes", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterNodesCollection : List<ClusterNode>
    {
        public ClusterNodesCollection()
        {
        }

        public ClusterNodesCollection(IEnumerable<ClusterNode> items)
            : base(items)
        {
        }
    }
}
