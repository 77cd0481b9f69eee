using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.BackupStorage
{
    /// <summary>
    /// What an archive keeps beside one volume image of an epoch: the image header and the custom
    /// metadata of the snapshot (by name). Written and read with the data contract serializer.
    /// </summary>
    [DataContract(Name = "volumeImageBackupMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageBackupMetadata
    {
        public VolumeImageBackupMetadata()
        {
            CustomMetadata = new Dictionary<string, object>();
        }

        [DataMember(Name = "imageHeader")]
        public VolumeImageHeader ImageHeader { get; set; }

        [DataMember(Name = "customMetadata")]
        public Dictionary<string, object> CustomMetadata { get; set; }
    }
}
