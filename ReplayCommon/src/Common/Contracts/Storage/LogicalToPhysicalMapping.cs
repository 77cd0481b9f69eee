namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A run of clusters of a volume and where it lies on a disk: the disk, the sector the run starts at,
    /// and the clusters of the volume it holds.
    /// </summary>
    public class LogicalToPhysicalMapping
    {
        public uint DiskNumber { get; set; }

        /// <summary> Gets or sets the sector of the disk the run starts at. </summary>
        public ulong PhysicalSectorOffset { get; set; }

        /// <summary> Gets or sets the first cluster of the volume in the run. </summary>
        public ulong LogicalClusterOffset { get; set; }

        /// <summary> Gets or sets the number of clusters in the run. </summary>
        public ulong LogicalClusterLength { get; set; }
    }
}
