/*
 * Describes one disk of a restore: its source disk image, its name and metadata, and the
 * partitions to lay out on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "rollbackDisk", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackDisk
    {
        public RollbackDisk()
        {
            // DataContractSerializer skips constructors, so Partitions read from a message that
            // omits it is null, not empty.
            Partitions = new List<RollbackPartition>();
        }

        [DataMember(Name = "sourceDiskImage")]
        public SourceDiskImage SourceDiskImage { get; set; }

        [DataMember(Name = "diskName")]
        public DiskName DiskName { get; set; }

        [DataMember(Name = "diskMetadata")]
        public Disk DiskMetadata { get; set; }

        [DataMember(Name = "partitions")]
        public List<RollbackPartition> Partitions { get; set; }
    }
}
