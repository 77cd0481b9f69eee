namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// A run of sectors of a dynamic (LDM) disk that belongs to a dynamic volume.
    /// </summary>
    public class DynamicVolumeExtent
    {
        /// <summary>
        /// The identity of the volume, as the volume manager names it ("VLG{guid}").
        /// </summary>
        public string VolumeIdentity { get; set; }

        /// <summary>
        /// First sector of the extent on the disk.
        /// </summary>
        public long DiskOffsetLba { get; set; }

        public long SizeLba { get; set; }

        /// <summary>
        /// Where the extent starts within its volume, in sectors.
        /// </summary>
        public long OffsetInVolumeLba { get; set; }
    }
}
