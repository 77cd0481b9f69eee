/*
 * List of per-node ids of one protected file on a cluster, serialized as clusterNodesFileIdInfos.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [CollectionDataContract(Name = "clusterNodesFileIdInfos", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterNodesFileIdInfoCollection : List<ClusterNodeFileIdInfo>
    {
        /// <summary>
        /// Appends without looking for an existing entry for the same node, so duplicates are kept.
        /// </summary>
        public void AddClusterNodesFileIdInfo(Guid nodeId, FileIdInfo fileId)
        {
            Add(new ClusterNodeFileIdInfo { NodeId = nodeId, NodeProtectedFileId = fileId });
        }
    }
}
