/*
 * Builds snapshot identifiers for a volume image from its agent id, driver volume id and an epoch
 * number: the image's own epoch for the current snapshot, and PreviousEpochNumber for the previous
 * one.
 */
namespace Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot
{
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Core.Contracts.RecoveryPoints;

    public static class O3EVolumeSnapshotExtender
    {
		public static SnapshotIdentifier GetSnapshotIdentifier(this IVolumeImage volumeImage)
		{
			return new SnapshotIdentifier(volumeImage.AgentId, volumeImage.DriverVolumeId, volumeImage.EpochNumber);
		}

		public static SnapshotIdentifier GetPreviousSnapshotIdentifier(this IVolumeImage volumeImage)
		{
			return new SnapshotIdentifier(volumeImage.AgentId, volumeImage.DriverVolumeId, volumeImage.PreviousEpochNumber);
		}
	}
}
