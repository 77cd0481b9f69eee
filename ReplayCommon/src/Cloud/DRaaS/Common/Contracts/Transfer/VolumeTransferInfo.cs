using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Transfer
{
    /// <summary>
    /// Where the cloud storage keeps an uploaded volume image: its snapshot file, and the parent snapshot file of an
    /// incremental image (empty for a base image).
    /// </summary>
    [DataContract]
    public class VolumeTransferInfo
    {
        [DataMember]
        public string SnapshotFileName { get; set; }

        [DataMember]
        public string ParentSnapshotFileName { get; set; }
    }
}
