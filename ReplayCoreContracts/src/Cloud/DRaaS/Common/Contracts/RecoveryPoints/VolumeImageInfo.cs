using System;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    /// <summary>
    /// A volume image that a Core sends to the vendor cloud: its id, the volume and epoch it
    /// holds, its size, the image it follows, its status and its custom metadata. (Kept beside the
    /// Core contracts, not in ReplayCommon, because it carries the Core's VolumeImageStatus.)
    /// </summary>
    [Serializable]
    [DataContract(Name = "volumeImageInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageInfo
    {
        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId { get; set; }

        [DataMember(Name = "guidName")]
        public string GuidName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }

        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }

        [DataMember(Name = "previousVolumeImageId")]
        public string PreviousVolumeImageId { get; set; }

        [DataMember(Name = "isClean")]
        public bool IsClean { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "rawCapacity")]
        public ulong RawCapacity { get; set; }

        [DataMember(Name = "volumeImageStatus")]
        public Replay.Core.Contracts.RecoveryPoints.VolumeImageStatus VolumeImageStatus { get; set; }

        /// <summary>
        /// The custom metadata dictionary of the image (with its header), serialized by the binary serializer.
        /// </summary>
        [DataMember(Name = "customMetadata")]
        public byte[] CustomMetadata { get; set; }
    }
}
