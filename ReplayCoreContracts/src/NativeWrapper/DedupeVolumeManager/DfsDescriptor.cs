// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// Where a dedupe file system keeps its data and metadata.
    /// </summary>
    public class DfsDescriptor
    {
        public ushort FileSystemDeviceId { get; set; }

        public string DataPath { get; set; }

        public string MetadataPath { get; set; }

        public bool Unbuffered { get; set; }

        public Guid RepositoryId { get; set; }
    }
}
