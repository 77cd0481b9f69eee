using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Where one file system of a dedupe volume keeps its data and metadata.
    /// </summary>
    [DataContract]
    public class FileSystemDescriptor
    {
        [DataMember]
        public ushort FileSystemDeviceId { get; set; }

        [DataMember]
        public string DataPath { get; set; }

        [DataMember]
        public string MetadataPath { get; set; }

        [DataMember]
        public WriteCachingPolicy WriteCachingPolicy { get; set; }

        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
