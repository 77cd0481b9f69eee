/*
 * A serializable description of one disk rollback, sent as an item of the disks list of a start
 * rollback request.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Rollback;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// One whole disk to roll back: the image to read, the target disk and the epochs.
    /// </summary>
    [DataContract(Name = "diskRollbackSpecification", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskRollbackSpecification
    {
        [DataMember(Name = "imageFile")]
        public string ImageFile { get; set; }

        [DataMember(Name = "diskName")]
        public DiskName DiskName { get; set; }

        /// <summary>
        /// Three epoch numbers travel together here, the same three that a volume rollback
        /// specification carries.
        /// </summary>
        [DataMember(Name = "epoch")]
        public uint Epoch { get; set; }

        [DataMember(Name = "newEpoch")]
        public uint NewEpoch { get; set; }

        [DataMember(Name = "startEpoch")]
        public uint StartEpoch { get; set; }

        /// <summary>
        /// RollbackFlags is a shared type from the common rollback contracts, also used by volume
        /// rollback specifications.
        /// </summary>
        [DataMember(Name = "flags")]
        public RollbackFlags Flags { get; set; }

        [DataMember(Name = "includePreviousWrites")]
        public bool IncludePreviousWrites { get; set; }

        /// <summary>
        /// The source disk is named as plain text, while the target disk uses the DiskName type.
        /// </summary>
        [DataMember(Name = "sourceDiskName")]
        public string SourceDiskName { get; set; }

        [DataMember(Name = "sourceDiskCapacity")]
        public ulong SourceDiskCapacity { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }
    }
}
