namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A run of clusters of a file on its volume: the first cluster and how many follow.
    /// </summary>
    public class ClusterExtent
    {
        public ulong ClusterOffset { get; set; }

        public ulong ClusterLength { get; set; }
    }
}
