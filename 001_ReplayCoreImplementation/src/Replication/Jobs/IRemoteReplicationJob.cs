/*
 * Declares a parent remote replication job identified by agent and master core Guids. It returns a
 * BackgroundJobInfo from a sync call and supports immediate cancellation.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IRemoteReplicationJob :
        IParentBackgroundJob,
        IProlongedAction
    {
        Guid AgentId { get; }
        Guid MasterCoreId { get; }

        BackgroundJobInfo SyncRemoteReplicationJob(BackgroundJobInfo jobInfo);

        void CancelImmediately();
    }
}
