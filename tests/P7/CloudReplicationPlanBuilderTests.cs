using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Tests.P1;
using Xunit;

namespace Replay.Core.Tests.P7
{
    public class CloudReplicationPlanBuilderTests
    {
        [Fact]
        public void WithNothingInTheCloudEveryLocalPointGoesOldestFirst()
        {
            var newest = RecoveryPoint("rp-3", new DateTime(2026, 12, 3));
            var oldest = RecoveryPoint("rp-1", new DateTime(2026, 12, 1));
            var middle = RecoveryPoint("rp-2", new DateTime(2026, 12, 2));

            var plan = new CloudReplicationPlanBuilder(new List<ICloudRecoveryPoint>(), new List<IRecoveryPoint> { newest, oldest, middle }).Build();

            Assert.Equal(new[] { oldest, middle, newest }, plan.OrderedRecoveryPoints.ToArray());
            Assert.Empty(plan.IncompleteVolumeImageIds);
            Assert.Null(plan.LastCloudRecoveryPoint);
        }

        [Fact]
        public void WithoutLocalPointsThePlanIsEmpty()
        {
            var plan = new CloudReplicationPlanBuilder(new List<ICloudRecoveryPoint>(), new List<IRecoveryPoint>()).Build();

            Assert.Empty(plan.OrderedRecoveryPoints);
            Assert.Empty(plan.CloudVolumeImageChainsInfo);
        }

        private static IRecoveryPoint RecoveryPoint(string id, DateTime created)
        {
            return InterfaceFake.Create<IRecoveryPoint>(new Dictionary<string, object>
            {
                { "get_Id", id },
                { "get_UtcCreateTimestamp", created }
            });
        }
    }
}
