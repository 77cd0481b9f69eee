using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Raw builder of a snapshot replicated in from another Core: while it is filled its directory carries the
    /// "stranger" marker, so loading skips it as being replicated, and its creation is reported as Replicating.
    /// </summary>
    internal class O3EVolumeSnapshotRawBuilderReplication : O3EVolumeSnapshotRawBuilder
    {
        public O3EVolumeSnapshotRawBuilderReplication(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, O3EVolumeSnapshotRelationsInfo relationsInfo, IO3EDeviceInternal device, ulong totalCapacityInBytes, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo)
            : base(volumeSnapshotRegistry, relationsInfo, device, totalCapacityInBytes, pipelineParameters, versionInfo)
        {
        }

        protected override O3EVolumeSnapshotCreationState CreationState
        {
            get { return O3EVolumeSnapshotCreationState.Replicating; }
        }

        protected override string CreationOfSnapshotIsInProgressMarkerName
        {
            get { return "stranger"; }
        }
    }
}
