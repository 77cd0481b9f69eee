/*
 * Carries the work chosen for one replication synchronization as four separate sequences that a
 * caller fills and later reads; the plan performs no work itself.
 */
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication
{
    public class ReplicationSynchronizationPlan
    {
        /// <summary>
        /// Each sequence starts empty rather than null, so a plan left untouched can be enumerated
        /// directly and means nothing to do.
        /// </summary>
        public ReplicationSynchronizationPlan()
        {
            this.VolumeImagesToTransfer = Enumerable.Empty<IVolumeImage>();
            this.GranularityCellsToRollup = Enumerable.Empty<RollupGranularityCell>();
            this.VolumeImagesToDelete = Enumerable.Empty<string>();
            this.VolumeImagesToUpdateMetadata = Enumerable.Empty<ReplicatedVolumeImageMetadataInfo>();
        }

        public IEnumerable<IVolumeImage> VolumeImagesToTransfer { get; set; }
        public IEnumerable<RollupGranularityCell> GranularityCellsToRollup { get; set; }
        public IEnumerable<string> VolumeImagesToDelete { get; set; }
        public IEnumerable<ReplicatedVolumeImageMetadataInfo> VolumeImagesToUpdateMetadata { get; set; }
    }
}
