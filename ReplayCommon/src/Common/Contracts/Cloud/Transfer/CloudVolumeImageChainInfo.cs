/*
 * Links a volume image to its recovery point and to the image before it. Entries can therefore be
 * chained through PreviousVolumeImageId; all three ids are plain strings with no format checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Transfer
{
    [Serializable]
    [DataContract(Name = "cloudVolumeImageChainInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudVolumeImageChainInfo
    {
        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId { get; set; }

        [DataMember(Name = "previousVolumeImageId")]
        public string PreviousVolumeImageId { get; set; }
    }
}
