using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A failover cluster and its disks, with the volumes (paths and free space) of each.
    /// </summary>
    public class ClusterSummaryInfo
    {
        public ClusterSummaryInfo()
        {
            Disks = new List<ClusterDiskSummaryInfo>();
        }

        public string Name { get; set; }

        public ClusterType ClusterType { get; set; }

        public List<ClusterDiskSummaryInfo> Disks { get; set; }
    }
}
