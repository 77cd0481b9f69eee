using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// One volume to roll back: the image to read, the target volume and the epochs.
    /// </summary>
    [DataContract(Name = "volumeRollbackSpecification", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRollbackSpecification
    {
        [DataMember(Name = "enableInstant")]
        public bool EnableInstant { get; set; }

        [DataMember(Name = "imageFile")]
        public string ImageFile { get; set; }

        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        [DataMember(Name = "epoch")]
        public uint Epoch { get; set; }

        [DataMember(Name = "newEpoch")]
        public uint NewEpoch { get; set; }

        [DataMember(Name = "startEpoch")]
        public uint StartEpoch { get; set; }

        [DataMember(Name = "flags")]
        public RollbackFlags Flags { get; set; }

        [DataMember(Name = "includePreviousWrites")]
        public bool IncludePreviousWrites { get; set; }

        [DataMember(Name = "sourceVolumeName")]
        public string SourceVolumeName { get; set; }

        [DataMember(Name = "sourceVolumeCapacity")]
        public ulong SourceVolumeCapacity { get; set; }

        [DataMember(Name = "sourceVolumeFileSystem")]
        public FileSystemType SourceVolumeFileSystem { get; set; }

        [DataMember(Name = "sourceVolumePartitionStyle")]
        public PartitionStyle SourceVolumePartitionStyle { get; set; }

        [DataMember(Name = "usedCapacity")]
        public ulong UsedCapacity { get; set; }

        [DataMember(Name = "coreCallbackConfiguration")]
        public CoreCallbackServiceConfiguration CoreCallbackConfiguration { get; set; }

        [DataMember(Name = "rrcAutopartitioning")]
        public bool RrcAutopartitioning { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }

        [DataMember(Name = "isNotSuitableForVss")]
        public bool IsNotSuitableForVss { get; set; }

        /// <summary>The files that the shadow copy of the source volume left on it; the agent removes them after the restore.</summary>
        [DataMember(Name = "shadowCopyFiles")]
        public ShadowCopyFilesCollection ShadowCopyFiles { get; set; }

        [DataMember(Name = "sourceVolumePartitionType")]
        public PartitionType SourceVolumePartitionType { get; set; }

        /// <summary>The quota state to set again on the volume after the restore (quotas are off while it runs).</summary>
        [DataMember(Name = "quotaState")]
        public Replay.Common.Contracts.Metadata.Storage.Quota.QuotaState QuotaState { get; set; }
    }
}
