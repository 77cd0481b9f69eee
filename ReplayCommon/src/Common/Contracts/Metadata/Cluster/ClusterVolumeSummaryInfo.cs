namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A volume of a cluster disk: the path it is reached at (a drive such as "E:\" or a cluster shared volume folder) and its sizes in bytes.
    /// </summary>
    public class ClusterVolumeSummaryInfo
    {
        public string Path { get; set; }

        public ulong FreeSpace { get; set; }

        public ulong TotalSize { get; set; }
    }
}
