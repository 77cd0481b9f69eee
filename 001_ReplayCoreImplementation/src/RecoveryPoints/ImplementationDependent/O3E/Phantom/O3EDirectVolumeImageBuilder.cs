/*
 * Adds O3E-specific operations on top of the general volume image builder by passing them to the
 * snapshot builder given to the base class. The constructor casts that builder to
 * IO3EOnlyDirectVolumeSnapshotRawBuilder, so the caller must supply one that implements that
 * interface.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Core.Contracts.Replication;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public class O3EDirectVolumeImageBuilder : VolumeImageBuilderBase, IO3EDirectVolumeImageBuilder
    {
        public O3EDirectVolumeImageBuilder(IRecoveryPointsStorage recoveryPointsStorage, VolumeImageBuilderParameters parameters, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshotBuilderBase snapshotBuilder, IVolumeImageFactory volumeImageFactory)
            : base(recoveryPointsStorage, parameters, agentAssociation, snapshotBuilder, volumeImageFactory)
        {
            // The cast throws InvalidCastException if the snapshot builder does not implement the
            // O3E direct interface, and then no builder is created.
            SnapshotBuilder = (IO3EOnlyDirectVolumeSnapshotRawBuilder) base.SnapshotBuilder;
        }

        /// <summary>
        /// The setter is public, so the three forwarding methods below use whatever builder was
        /// assigned last, not only the one cast in the constructor.
        /// </summary>
        public IO3EOnlyDirectVolumeSnapshotRawBuilder SnapshotBuilder { get; set; }

        public void SetSnapshotIndividualBitmap(Stream bitmap)
        {
            SnapshotBuilder.SetSnapshotIndividualBitmap(bitmap);
        }

        public void SetSnapshotFileScid(ulong scid)
        {
            SnapshotBuilder.SetSnapshotFileScid(scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo()
        {
            return SnapshotBuilder.GetRemoteSnapshotFileInfo();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
