// Stand-in for the native dedupe volume manager engine, which can't be had here.
namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// A dedupe volume: its id and the file systems it spans.
    /// </summary>
    public class VdDescriptor
    {
        public byte VolumeId { get; set; }

        public uint MaxConcurrentOperations { get; set; }

        public uint AllocationPolicy { get; set; }

        public DfsDescriptor[] FileSystems { get; set; }
    }
}
