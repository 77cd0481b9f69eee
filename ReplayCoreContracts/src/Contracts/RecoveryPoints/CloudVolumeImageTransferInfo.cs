namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The files of a volume image transfer into cloud storage.
    /// </summary>
    [DataContract]
    public class CloudVolumeImageTransferInfo
    {
        [DataMember]
        public string VolumeImageId { get; set; }

        [DataMember]
        public string SnapshotFileName { get; set; }

        [DataMember]
        public string ParentSnapshotFileName { get; set; }
    }
}
