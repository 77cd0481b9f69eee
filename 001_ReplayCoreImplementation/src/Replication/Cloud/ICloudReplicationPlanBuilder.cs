/*
 * Declares a builder whose single parameterless Build call returns a cloud replication plan.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Replication.Cloud
{
    public interface ICloudReplicationPlanBuilder
    {
        CloudReplicationPlan Build();
    }
}
