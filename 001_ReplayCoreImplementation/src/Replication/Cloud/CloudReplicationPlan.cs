/*
 * Holds data for a cloud replication: recovery points in order, ids of incomplete volume images,
 * the last cloud recovery point and volume image chain info.
 */
namespace Replay.Core.Implementation.Replication.Cloud
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Replay.Common.Contracts.Cloud.Transfer;
    using Replay.Core.Contracts.CloudStorage;
    using Replay.Core.Contracts.RecoveryPoints;

    public class CloudReplicationPlan
    {
        /// <summary>
        /// Collections start empty rather than null, so readers can enumerate them unless a setter
        /// assigns null. LastCloudRecoveryPoint starts as null.
        /// </summary>
        public CloudReplicationPlan()
        {
            OrderedRecoveryPoints = Enumerable.Empty<IRecoveryPoint>();
            IncompleteVolumeImageIds = Enumerable.Empty<string>();
            CloudVolumeImageChainsInfo = new CloudVolumeImageChainInfoCollection();
        }

        public IEnumerable<string> IncompleteVolumeImageIds { get; set; }

        public IEnumerable<IRecoveryPoint> OrderedRecoveryPoints { get; set; }

        public ICloudRecoveryPoint LastCloudRecoveryPoint { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It's ok")]
        public CloudVolumeImageChainInfoCollection CloudVolumeImageChainsInfo { get; set; }
    }
}
