using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    /// <summary>
    /// What the failover cluster service of a host (through WMI, root\MSCluster) tells about its cluster.
    /// </summary>
    public interface IWindowsFailoverClusterHelper
    {
        /// <summary>Whether the host is a node of a failover cluster (or the cluster's own name).</summary>
        bool IsCluster();

        /// <summary>Whether the address is the cluster's name, fully qualified name or address, not one of a node.</summary>
        bool IsClusterAddress(string address);

        ClusterNodesCollection GetNodes();

        /// <summary>The node that owns the disk of the path (for a cluster shared volume, its coordinator node).</summary>
        string GetOwnerNodeAddress(string path, IWmiWrapperFactory wmiWrapperFactory);

        /// <summary>The cluster's kind and its disk resources with their volumes (path, free space).</summary>
        ClusterSummaryInfo GetSummaryInfo();
    }
}
