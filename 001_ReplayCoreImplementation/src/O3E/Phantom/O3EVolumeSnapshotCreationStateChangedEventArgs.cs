using System;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// The creation state of a Phantom snapshot changed: the snapshot is named either by its identifier or by its
    /// name "agentId#volumeId#epoch", which the registry splits back into the three.
    /// </summary>
    public class O3EVolumeSnapshotCreationStateChangedEventArgs : EventArgs
    {
        public O3EVolumeSnapshotCreationStateChangedEventArgs(SnapshotIdentifier snapshot, O3EVolumeSnapshotCreationState state)
        {
            AgentId = snapshot.AgentId;
            VolumeDriverId = snapshot.VolumeDriverId;
            EpochNumber = snapshot.EpochNumber;
            State = state;
        }

        /// <summary>
        /// This overload leaves AgentId and VolumeDriverId as Guid.Empty and EpochNumber as 0. The
        /// other overload leaves SnapshotName null.
        /// </summary>
        public O3EVolumeSnapshotCreationStateChangedEventArgs(string snapshotName, O3EVolumeSnapshotCreationState state)
        {
            SnapshotName = snapshotName;
            State = state;
        }

        public string SnapshotName
        {
            get;
            private set;
        }

        public Guid AgentId
        {
            get;
            private set;
        }

        public Guid VolumeDriverId
        {
            get;
            private set;
        }

        public uint EpochNumber
        {
            get;
            private set;
        }

        public O3EVolumeSnapshotCreationState State
        {
            get;
            private set;
        }
    }
}
