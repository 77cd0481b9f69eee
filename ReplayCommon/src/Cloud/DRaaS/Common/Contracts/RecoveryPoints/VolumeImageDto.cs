/*
 * One volume image of a recovery point in the cloud: the volume it captures, its epoch numbers and
 * the id of the image before it, its size and times, and which application metadata it carries. It
 * also holds the name of its snapshot file, the ids of the keys it is encrypted with, its custom
 * metadata entry and how far its upload has got.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cloud.DRaaS.Common.Contracts.Transfer;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    [Serializable]
    [DataContract(Name = "volumeImageDto", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageDto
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

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "utcModifiedTimestamp")]
        public DateTime UtcModifiedTimestamp { get; set; }

        [DataMember(Name = "hasExchangeMetadata")]
        public bool HasExchangeMetadata { get; set; }

        [DataMember(Name = "hasSqlMetadata")]
        public bool HasSqlMetadata { get; set; }

        [DataMember(Name = "hasOracleMetadata")]
        public bool HasOracleMetadata { get; set; }

        /// <summary>
        /// The name under which the cloud storage keeps this image's file; it is the kind of name
        /// the storage clients open, read and derive the writable file from.
        /// </summary>
        [DataMember(Name = "snapshotFileName")]
        public string SnapshotFileName { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public string EncryptionKeyId { get; set; }

        [DataMember(Name = "encryptionSecretKeyId")]
        public string EncryptionSecretKeyId { get; set; }

        [DataMember(Name = "customMetadataId")]
        public Guid CustomMetadataId { get; set; }

        /// <summary>
        /// Tells whether the upload of this image has not started, is in progress, is complete or
        /// has failed.
        /// </summary>
        [DataMember(Name = "transferState")]
        public TransferState TransferState { get; set; }

        [DataMember(Name = "previousVolumeImageId")]
        public string PreviousVolumeImageId { get; set; }
    }
}
