/*
 * Carries one loaded volume snapshot to event handlers, together with its agent id, volume driver
 * id, epoch number and snapshot name.
 */
using System;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal class VolumeSnapshotsLoaderEventArgs : EventArgs
    {
        public VolumeSnapshotsLoaderEventArgs(IO3EVolumeSnapshotInternal volumeSnapshot, Guid agentId, Guid volumeDriverId, uint epochNumber, string snapshotName)
        {
            VolumeSnapshot = volumeSnapshot;
            AgentId = agentId;
            VolumeDriverId = volumeDriverId;
            EpochNumber = epochNumber;
            SnapshotName = snapshotName;
        }

        /// <summary>
        /// Every property is set only by the constructor, so handlers see read-only values.
        /// </summary>
        public IO3EVolumeSnapshotInternal VolumeSnapshot { get; private set; }
        public Guid AgentId { get; private set; }
        public Guid VolumeDriverId { get; private set; }
        public uint EpochNumber { get; private set; }
        public string SnapshotName { get; private set; }
    }
}
