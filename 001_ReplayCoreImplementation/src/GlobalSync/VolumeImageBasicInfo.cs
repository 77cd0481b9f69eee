/*
 * Minimal record of a volume image: its id, an optional display name and, when known, a link to
 * the recovery point entry that lists it.
 */
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.GlobalSync
{
    public class VolumeImageBasicInfo
    {
        public VolumeImageBasicInfo(IVolumeImage volume)
        {
            Id = volume.Id;
        }

        public VolumeImageBasicInfo(IVolumeImage volume, RecoveryPointBasicInfo recoveryPointInfo) : this(volume)
        {
            // The link lets the volatile registry match registered images back to recovery point
            // ids.
            RecoveryPoint = recoveryPointInfo;
        }

        public string Id { get; set; }
        public string DisplayName { get; set; }

        public RecoveryPointBasicInfo RecoveryPoint { get; set; }
    }
}
