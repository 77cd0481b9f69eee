/*
 * Exercises CloudReplicationPlanBuilder, which takes the recovery points already in the cloud and
 * the local ones and builds a plan. The plan holds the local points in order, the incomplete
 * volume image ids, the last cloud point and the chain links between volume images. The helpers
 * build points and images with Fake and InterfaceFake, answering each property by its accessor
 * name, such as get_Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Tests.Agents;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudReplicationPlanBuilderTests
    {
        [Fact]
        public void WithNothingInTheCloudEveryLocalPointGoesOldestFirst()
        {
            var newest = RecoveryPoint("rp-3", new DateTime(2026, 12, 3));
            var oldest = RecoveryPoint("rp-1", new DateTime(2026, 12, 1));
            var middle = RecoveryPoint("rp-2", new DateTime(2026, 12, 2));

            // The local points are passed newest, oldest, middle, so the expected
            // oldest-middle-newest order can only come from the builder's own sorting, not from
            // the input order.
            var plan = new CloudReplicationPlanBuilder(new List<ICloudRecoveryPoint>(), new List<IRecoveryPoint> { newest, oldest, middle }).Build();

            Assert.Equal(new[] { oldest, middle, newest }, plan.OrderedRecoveryPoints.ToArray());
            Assert.Empty(plan.IncompleteVolumeImageIds);
            // With an empty cloud list there is no point to chain from, so LastCloudRecoveryPoint
            // stays null.
            Assert.Null(plan.LastCloudRecoveryPoint);
        }

        [Fact]
        public void WithoutLocalPointsThePlanIsEmpty()
        {
            var plan = new CloudReplicationPlanBuilder(new List<ICloudRecoveryPoint>(), new List<IRecoveryPoint>()).Build();

            Assert.Empty(plan.OrderedRecoveryPoints);
            Assert.Empty(plan.CloudVolumeImageChainsInfo);
        }

        [Fact]
        public void AnImageWhosePreviousImageIsNotInTheCloudChainsToTheNextCloudPoint()
        {
            var volumeId = Guid.NewGuid();
            // Image b belongs to rp-2, which exists only locally, and image d in rp-4 names b as
            // its previous image.
            var notInCloud = Image("b", "rp-2", volumeId, null);
            var cloud = Point<ICloudRecoveryPoint>("rp-3", new DateTime(2026, 12, 3), Image("c", "rp-3", volumeId, null));
            var local = new List<IRecoveryPoint>
            {
                Point<IRecoveryPoint>("rp-2", new DateTime(2026, 12, 2), notInCloud),
                Point<IRecoveryPoint>("rp-4", new DateTime(2026, 12, 4), Image("d", "rp-4", volumeId, notInCloud))
            };

            // Trace: b, c and d share one volume id, and the cloud holds only c in rp-3; b is not
            // in the cloud, so the single chain entry links d to c instead of to b.
            var plan = new CloudReplicationPlanBuilder(new List<ICloudRecoveryPoint> { cloud }, local).Build();

            var chain = Assert.Single(plan.CloudVolumeImageChainsInfo);
            Assert.Equal("d", chain.VolumeImageId);
            Assert.Equal("c", chain.PreviousVolumeImageId);
        }

        private static T Point<T>(string id, DateTime created, IVolumeImage image) where T : class, IRecoveryPoint
        {
            // Points built here report IsComplete true and carry only the given image; the answers
            // are keyed by these accessor strings, so each must match the interface's getter name
            // exactly.
            return new Fake<T>().Returns("get_Id", id).Returns("get_UtcCreateTimestamp", created).Returns("get_IsComplete", true)
                .Returns("get_VolumeImages", new[] { image }).Object;
        }

        private static IVolumeImage Image(string id, string recoveryPointId, Guid volumeId, IVolumeImage previous)
        {
            // DriverVolumeId ties images of different points to one volume; each image also
            // reports Status Success.
            return new Fake<IVolumeImage>().Returns("get_Id", id).Returns("get_RecoveryPointId", recoveryPointId).Returns("get_DriverVolumeId", volumeId)
                .Returns("get_PreviousImage", previous).Returns("get_Status", VolumeImageStatus.Success).Object;
        }

        private static IRecoveryPoint RecoveryPoint(string id, DateTime created)
        {
            // These points answer only Id and UtcCreateTimestamp, which is all the tests using
            // them rely on.
            return InterfaceFake.Create<IRecoveryPoint>(new Dictionary<string, object>
            {
                { "get_Id", id },
                { "get_UtcCreateTimestamp", created }
            });
        }
    }
}
