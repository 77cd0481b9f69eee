using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// What a snapshot of a volume of an ESXi virtual machine was taken from: the changed block tracking id of the disk.
    /// </summary>
    [DataContract(Name = "esxVolumeSnapshotMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeSnapshotMetadata
    {
        /// <summary>
        /// Changed block tracking id of the virtual disk at the snapshot ("uuid/sequence").
        /// </summary>
        [DataMember(Order = 1)]
        public string ChangeId { get; set; }

        /// <summary>
        /// The part of <see cref="ChangeId"/> before the sequence number, which stays the same while tracking is not reset.
        /// </summary>
        public string ChangeUuid
        {
            get
            {
                if (string.IsNullOrEmpty(ChangeId))
                {
                    return ChangeId;
                }

                var separator = ChangeId.LastIndexOf('/');
                return separator < 0 ? ChangeId : ChangeId.Substring(0, separator);
            }
        }

        /// <summary>
        /// True if the snapshot was quiesced (application consistent) or taken of a powered-off machine.
        /// </summary>
        [DataMember(Order = 2)]
        public bool IsSnapshotConsistent { get; set; }
    }
}
