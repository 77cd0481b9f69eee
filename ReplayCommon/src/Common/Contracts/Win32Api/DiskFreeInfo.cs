namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The space of the volume that holds a path, in bytes.
    /// </summary>
    public class DiskFreeInfo
    {
        /// <summary>
        /// The free space that the calling user may use.
        /// </summary>
        public ulong UserAvailable { get; set; }

        public ulong TotalFree { get; set; }

        public ulong Total { get; set; }
    }
}
