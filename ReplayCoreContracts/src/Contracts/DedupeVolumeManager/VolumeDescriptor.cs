using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Linq;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A dedupe volume: its device id, the file systems it spans and how many operations it runs at once.
    /// </summary>
    [DataContract]
    public class VolumeDescriptor
    {
        public VolumeDescriptor()
        {
            FileSystems = new Collection<FileSystemDescriptor>();
        }

        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public byte VolumeId { get; set; }

        [DataMember]
        public uint MaxConcurrentOperations { get; set; }

        [DataMember]
        public AllocationPolicy AllocationPolicy { get; set; }

        [DataMember]
        public Collection<FileSystemDescriptor> FileSystems { get; private set; }

        /// <summary>
        /// The lowest device id from 1 up that no file system of the volume uses yet.
        /// </summary>
        public ushort GetFirstAvailableFileSystemDeviceId()
        {
            ushort id = 1;
            while (FileSystems.Any(x => x.FileSystemDeviceId == id))
            {
                id++;
            }

            return id;
        }
    }
}
