using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A physical disk resource of a failover cluster: its name, the node that owns it and its volumes.
    /// </summary>
    public class ClusterDiskSummaryInfo
    {
        public ClusterDiskSummaryInfo()
        {
            VolumeInfo = new List<ClusterVolumeSummaryInfo>();
        }

        public string Name { get; set; }

        public string OwnerNode { get; set; }

        public bool IsClusterSharedVolume { get; set; }

        public List<ClusterVolumeSummaryInfo> VolumeInfo { get; set; }
    }
}
