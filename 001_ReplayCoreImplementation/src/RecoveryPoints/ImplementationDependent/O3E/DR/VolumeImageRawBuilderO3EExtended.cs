/*
 * Extends the base raw volume image builder so callers can read the written-blocks bitmap of its
 * snapshot builder; the constructor hands every dependency to the base unchanged.
 */
using System.Reactive.Linq;
using System.Security.Cryptography;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.DR {
    public class VolumeImageRawBuilderO3EExtended : VolumeImageRawBuilder, IVolumeImageRawBuilderO3EExtended {
        public VolumeImageRawBuilderO3EExtended(IRecoveryPointsStorage recoveryPointsStorage, VolumeImageBuilderParameters parameters, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshotBuilder volumeSnapshotRawBuilder, IVolumeImageFactory volumeImageFactory) :
            base(recoveryPointsStorage, parameters, agentAssociation, volumeSnapshotRawBuilder, volumeImageFactory) {
        }

        /// <summary>
        /// Going through object lets this cast compile whatever RawSnapshotBuilder's declared type
        /// is; a builder that is not IO3EBasedVolumeSnapshotRawBuilder makes each read throw
        /// InvalidCastException, and nothing is cached.
        /// </summary>
        public IBitmap WrittenBlocks => ((IO3EBasedVolumeSnapshotRawBuilder)(object)RawSnapshotBuilder).SnapshotBitmap;
    }
}
