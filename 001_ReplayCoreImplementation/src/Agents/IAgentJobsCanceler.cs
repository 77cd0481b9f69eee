/*
 * Cancels an agent's jobs asynchronously by kind: all jobs, all replication jobs, outgoing
 * replication jobs or backup jobs for one slave core.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Threading.Tasks;

    public interface IAgentJobsCanceler
    {
        /// <summary>
        /// Callers can read the default wait used when canceling.
        /// </summary>
        int DefaultCancelingWaitTimeout { get; }

        Task CancelAllJobsForAgentWithId(Guid agentId, bool deleteRecoveryPoints);

        Task CancelAllReplicationJobsForAgentWithId(Guid agentId);

        Task CancelOutgoingReplicationJobsForAgentWithId(Guid agentId, Guid slaveCoreId);

        Task CancelBackupJobsForAgentWithId(Guid agentId, Guid slaveCoreId);
    }
}
