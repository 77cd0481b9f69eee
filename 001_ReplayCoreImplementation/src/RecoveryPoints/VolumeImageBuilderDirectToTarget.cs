/*
 * Builds a volume image whose data goes straight to a target. It reuses the base builder for
 * construction and disposal and adds one call that starts the transfer on the snapshot builder
 * passed in.
 */
using Replay.Common.Constants;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Implementation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public class VolumeImageBuilderDirectToTarget
        : VolumeImageBuilderBase, IVolumeImageBuilderDirectToTarget
    {
        public VolumeImageBuilderDirectToTarget(
            IRecoveryPointsStorage recoveryPointsStorage,
            VolumeImageBuilderParameters parameters,
            AgentAssociation agentAssociation,

            IImplementationDependentVolumeSnapshotBuilderDirectToTarget snapshotBuilder,
            IVolumeImageFactory volumeImageFactory
            )
            : base(recoveryPointsStorage, parameters, agentAssociation, snapshotBuilder, volumeImageFactory)
        {
        }

        public void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress)
        {
            ((IImplementationDependentVolumeSnapshotBuilderDirectToTarget)SnapshotBuilder).PerformDirectToTargetTransfer(progress);
        }

        /// <summary>
        /// Does no cleanup of its own and only forwards to the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
