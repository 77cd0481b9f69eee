/*
 * Extension methods that build a snapshot identifier from a volume image's agent id, driver volume
 * id and either its own or its previous epoch number.
 */
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.O3E.VolumeSnapshot
{
    public static class O3EVolumeSnapshotExtender
    {
        public static SnapshotIdentifier GetSnapshotIdentifier(this IVolumeImage volumeImage)
        {
            return new SnapshotIdentifier(volumeImage.AgentId, volumeImage.DriverVolumeId, volumeImage.EpochNumber);
        }

        /// <summary>
        /// The factory's relocation path uses this for the parent image.
        /// </summary>
        public static SnapshotIdentifier GetPreviousSnapshotIdentifier(this IVolumeImage volumeImage)
            {
            return new SnapshotIdentifier(volumeImage.AgentId, volumeImage.DriverVolumeId,
                volumeImage.PreviousEpochNumber);
        }
    }
}
