/*
 * Defines a parent background job for replication, tied to an agent id and a slave core id.
 */
namespace Replay.Core.Implementation.Replication.Jobs
{
    using System;
    using Core.Contracts.BackgroundJobs;

    public interface IReplicationJob : IParentBackgroundJob
    {
        Guid AgentId { get; }

        Guid SlaveCoreId { get; }
    }
}
