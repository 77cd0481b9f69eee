using Replay.Common.Constants;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Logging;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.ImplementationDependent;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ProtectionGroups;
using Replay.Common.Contracts.Repositories.V2;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Versioning;
using Replay.Common.Implementation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.Repository.Storage;
using Replay.Core.Implementation.RecoveryPoints.Statistics;
using Replay.Common.Contracts.Shim2;
using Replay.Common.Contracts.VirtualIsoStorage;
using RepositoryAccess.Contracts;
using Replay.Core.Contracts.RecoveryPoints.Repository.Storage.Directory;
using Replay.Common.Contracts.Metadata.ImplementationDependent.Component;
using Replay.Common.Contracts.Metadata.ImplementationDependent.Component.V1;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.V1;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.V2;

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

        /// <summary>
        /// The cast assumes SnapshotBuilder still returns the direct-to-target builder given to the
        /// constructor. Any other builder type throws InvalidCastException here.
        /// </summary>
        public void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress)
        {
            ((IImplementationDependentVolumeSnapshotBuilderDirectToTarget)SnapshotBuilder).PerformDirectToTargetTransfer(progress);
        }

        /// <summary>
        /// Adds no cleanup of its own; disposal is entirely the base class's.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
