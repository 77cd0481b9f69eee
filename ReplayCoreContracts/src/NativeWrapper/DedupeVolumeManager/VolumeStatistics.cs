// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System.Collections.Generic;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    public class VolumeStatistics
    {
        public VolumeStatistics()
        {
            FileSystems = new List<FileSystemStatistics>();
        }

        public List<FileSystemStatistics> FileSystems { get; private set; }

        public ulong TotalRecords { get; set; }

        public ulong UniqueRecords { get; set; }

        public ulong TotalBytesWritten { get; set; }

        public ulong TotalBytesStored { get; set; }
    }
}
