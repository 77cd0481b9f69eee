namespace Replay.Core.Implementation.Replication.Cloud
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Cloud.Transfer;
    using Replay.Core.Contracts.CloudStorage;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.Replication.Cloud.RecoveryPointsExtentions;

    using CollectionExtensions = Replay.Common.Contracts.CollectionAlgorithms.CollectionExtensions;

    /// <summary>
    /// Build replication plan depends on cloud recovery points and local recovery points
    /// </summary>
    public class CloudReplicationPlanBuilder : ICloudReplicationPlanBuilder
    {
        /// <remarks>
        /// Cloud recovery points and local recovery points
        /// should not return points in outdated state (queue or in-progress)
        /// </remarks>
        /// <param name="cloudRecoveryPoints">Cloud recovery points</param>
        /// <param name="localRecoveryPoints">Local recovery points</param>
        public CloudReplicationPlanBuilder(
            IList<ICloudRecoveryPoint> cloudRecoveryPoints,
            IList<IRecoveryPoint> localRecoveryPoints)
        {
            _cloudRecoveryPoints = cloudRecoveryPoints;
            _localRecoveryPoints = localRecoveryPoints;
        }

        private readonly IList<ICloudRecoveryPoint> _cloudRecoveryPoints;
        private readonly IList<IRecoveryPoint> _localRecoveryPoints;

        /// <inheritdoc />
        public CloudReplicationPlan Build()
        {
            var replicationPlan = new CloudReplicationPlan();

            // With no local points the plan stays empty, since there is nothing to upload or
            // repair.
            if (_localRecoveryPoints.Any())
            {
                if (!_cloudRecoveryPoints.Any())
                {
                    // With no cloud points every local point is uploaded oldest first, and the
                    // repair and chain steps are skipped.
                    replicationPlan.OrderedRecoveryPoints = _localRecoveryPoints.OrderBy(x => x.UtcCreateTimestamp);

                    return replicationPlan;
                }

                // These steps must run in this order. Repair sets LastCloudRecoveryPoint and
                // IncompleteVolumeImageIds, which the next step reads, and chain updates walk the
                // OrderedRecoveryPoints set just before.
                GetIncompleteVolumeImages(replicationPlan);

                GetRecoveryPointsForReplication(replicationPlan);

                GetCloudChainUpdates(replicationPlan);
            }

            return replicationPlan;
        }

        private void GetIncompleteVolumeImages(CloudReplicationPlan plan)
        {
            // in case of connection lost during upload - try to repair incomplete volume images.
            var orderedIncompleteRecoveryPointsCanBeRepaired =
                GetOrderedIncompleteRecoveryPointsCanBeRepaired().ToArray();

            plan.IncompleteVolumeImageIds = orderedIncompleteRecoveryPointsCanBeRepaired.SelectMany(
                x => x.IncompleteVolumeImages);

            // The newest repairable point, or null when none can be repaired.
            plan.LastCloudRecoveryPoint = orderedIncompleteRecoveryPointsCanBeRepaired.LastOrDefault();
        }

        private void GetRecoveryPointsForReplication(CloudReplicationPlan plan)
        {
            // complete recovery points exist on local and cloud
            var completeRecoveryPoints = _cloudRecoveryPoints.Where(x => x.IsComplete).ToArray();

            if (completeRecoveryPoints.Any())
            {
                // A repairable incomplete point takes precedence over the newest complete one.
                // Local points missing from the cloud but created before this point are left out
                // of the plan.
                plan.LastCloudRecoveryPoint = plan.LastCloudRecoveryPoint ?? (ICloudRecoveryPoint)completeRecoveryPoints.LastCreatedOrDefault();

                // get recovery points that are NOT on the cloud
                var recoveryPointsAfterLastOne = _localRecoveryPoints.Except(
                        completeRecoveryPoints,
                        new RecoveryPointComparer())
                    .Where(x => x.UtcCreateTimestamp > plan.LastCloudRecoveryPoint.UtcCreateTimestamp);

                // order by creation time ascending
                plan.OrderedRecoveryPoints = recoveryPointsAfterLastOne.OrderBy(x => x.UtcCreateTimestamp);
            }
            else
            {
                // With only incomplete points in the cloud, new local points are planned only when
                // nothing can be repaired.
                plan.OrderedRecoveryPoints = !plan.IncompleteVolumeImageIds.Any()
                    ? _localRecoveryPoints.OrderBy(x => x.UtcCreateTimestamp)
                    : Enumerable.Empty<IRecoveryPoint>();
            }
        }

        private void GetCloudChainUpdates(CloudReplicationPlan plan)
        {
            // create list of potential cloud volume images
            var cloudVolumeImages =
                _cloudRecoveryPoints.SelectMany(x => x.VolumeImages).Select(x => x.Id);

            // Images still being repaired count as present, so planned images that follow them are
            // not rebound.
            var potentialCloudVolumeImages = new List<string>(
                cloudVolumeImages.Concat(plan.IncompleteVolumeImageIds));

            // add volume images to chain update where previous volume image is absent on the cloud
            foreach (var recoveryPoint in plan.OrderedRecoveryPoints)
            {
                // Only successful images whose previous image is neither in the cloud nor earlier
                // in the plan need a new link.
                var absentInCloudVolumeImages = recoveryPoint.VolumeImages.Where(
                    x => x.Status == VolumeImageStatus.Success &&
                         !potentialCloudVolumeImages.Contains(x.PreviousImage.Id))
                    .ToArray();

                if (absentInCloudVolumeImages.Any())
                {
                    // find latest absent recovery point
                    var absentInCloudRecoveryPointsIds =
                        absentInCloudVolumeImages.Select(x => x.PreviousImage.RecoveryPointId).ToArray();

                    var absentInCloudRecoveryPoints = _localRecoveryPoints.Where(
                        x => absentInCloudRecoveryPointsIds.Contains(x.Id));

                    var lastAbsentRecoveryPoint = absentInCloudRecoveryPoints.LastCreatedOrDefault();

                    // find first recovery point on the cloud created after it
                    var latestRecoveryPointWithBasedOnAbsentLastVolumeImage = _cloudRecoveryPoints
                        .OrderBy(x => x.UtcCreateTimestamp)
                        .First(x => x.UtcCreateTimestamp > lastAbsentRecoveryPoint.UtcCreateTimestamp);

                    // Each unlinked image is bound to the image with the same DriverVolumeId in
                    // the first cloud point created after the newest point holding their missing
                    // previous images.
                    var volumeImagesForBinging = latestRecoveryPointWithBasedOnAbsentLastVolumeImage.VolumeImages;

                    // find relations with volume images of this recovery point that are on the cloud
                    CollectionExtensions.AddRange(
                        plan.CloudVolumeImageChainsInfo,
                        absentInCloudVolumeImages.Select(
                            x => new CloudVolumeImageChainInfo
                            {
                                RecoveryPointId = recoveryPoint.Id,
                                VolumeImageId = x.Id,
                                PreviousVolumeImageId = volumeImagesForBinging.First(y => y.DriverVolumeId == x.DriverVolumeId).Id
                            }));
                }

                // This point's images are uploaded before later planned points, so those points
                // can chain to them.
                potentialCloudVolumeImages.AddRange(recoveryPoint.VolumeImages.Select(x => x.Id));
            }
        }

        private IEnumerable<ICloudRecoveryPoint> GetOrderedIncompleteRecoveryPointsCanBeRepaired()
        {
            var incompleteRecoveryPoints =
                _cloudRecoveryPoints.Where(x => !x.IsComplete).OrderBy(x => x.UtcCreateTimestamp);

            var localRecoveryPointIds = _localRecoveryPoints.Select(x => x.Id).ToArray();

            var incompleteRecoveryPointsCanBeRepaired = new List<ICloudRecoveryPoint>();

            foreach (var recoveryPoint in incompleteRecoveryPoints)
            {
                // Stops at the first incomplete cloud point with no local copy, so later ones are
                // skipped even if local. Example: incomplete A (local), B (not local), C (local)
                // yields only A.
                if (localRecoveryPointIds.Contains(recoveryPoint.Id))
                {
                    incompleteRecoveryPointsCanBeRepaired.Add(recoveryPoint);
                }
                else
                {
                    // recovery points can be repaired in creation time order
                    break;
                }
            }

            return incompleteRecoveryPointsCanBeRepaired;
        }

        private class RecoveryPointComparer : IEqualityComparer<IRecoveryPoint>
        {
            public bool Equals(IRecoveryPoint left, IRecoveryPoint right)
            {
                // Ids are matched case-insensitively, and GetHashCode uses the same comparer so
                // Except stays consistent.
                return left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(IRecoveryPoint rp)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(rp.Id);
            }
        }
    }
}
