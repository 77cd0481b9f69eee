// Stand-in for the native dedupe volume manager engine, which can't be had here.
namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    public class FileSystemStatistics
    {
        public ushort FileSystemDeviceId { get; set; }

        public ulong TotalSectors { get; set; }

        public ulong AllocatedSectors { get; set; }

        public ulong SectorSize { get; set; }

        public ulong TotalRecords { get; set; }

        public ulong AllocatedRecords { get; set; }
    }
}
