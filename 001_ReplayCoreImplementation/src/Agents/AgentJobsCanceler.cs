/*
 * Cancels background jobs tied to an agent. It combines JobIs predicates and passes them to the
 * job organizer's CancelWhere, returning that task to the caller. Each predicate matches the
 * agent's id and, when the agent is a cluster node, its parent cluster's id too. The variants
 * cover replication jobs, replication or backup jobs that target one slave core, or every job
 * except deletions, optionally sparing work on recovery points.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Clusters;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Sql;

namespace Replay.Core.Implementation.Agents
{
    public class AgentJobsCanceler : IAgentJobsCanceler
    {
        private const Int32 DefaultCancelingWaitTimeoutValue = 60000;

        private readonly IAgentsProvider _agentsProvider;
        private readonly IBackgroundJobsOrganizer _jobOrganizer;

        public AgentJobsCanceler(IAgentsProvider agentsProvider, IBackgroundJobsOrganizer jobOrganizer)
        {
            _agentsProvider = agentsProvider;
            _jobOrganizer = jobOrganizer;
        }

        public Int32 DefaultCancelingWaitTimeout
        {
            get { return DefaultCancelingWaitTimeoutValue; }
        }

        /// <summary>
        /// This covers both local and remote replication jobs for the agent or its parent cluster.
        /// </summary>
        public Task CancelAllReplicationJobsForAgentWithId(Guid agentId)
        {
            return _jobOrganizer.CancelWhere(
                    JobIs.ForAnyOfAgents(SelectDependentAgentsIdsFrom(agentId))
                         .And(JobIs.AnyOfTypes<ReplicationJob, RemoteReplicationJob>()));
        }

        public Task CancelOutgoingReplicationJobsForAgentWithId(Guid agentId, Guid slaveCoreId)
        {
            // A job matches when it is a replication job for the agent or its cluster and its
            // request's RemoteSlaveCoreId equals slaveCoreId.
            return _jobOrganizer.CancelWhere(
                    JobIs.OfType<ReplicationJob>()
                         .And(
                             JobIs.ForAnyOfAgents(SelectDependentAgentsIdsFrom(agentId))
                                  .And(
                                      new JobIs(job => ((ReplicationJobRequest)job.Request).RemoteSlaveCoreId == slaveCoreId))));
        }

        public Task CancelBackupJobsForAgentWithId(Guid agentId, Guid slaveCoreId)
        {
            // A job matches when it is a backup job for the agent or its cluster and slaveCoreId
            // is among its request's RemoteSlaveCoreIds.
            return _jobOrganizer.CancelWhere(
                JobIs.OfType<BackupJob>().And(
                               JobIs.ForAnyOfAgents(SelectDependentAgentsIdsFrom(agentId))
                                    .And(
                                     new JobIs(job => ((BackupJobRequest)job.Request).RemoteSlaveCoreIds.Contains(slaveCoreId)))));
        }

        public Task CancelAllJobsForAgentWithId(Guid agentId, Boolean deleteRecoveryPoints = true)
        {
            // Agent-deletion and recovery-point-deletion jobs are never cancelled here, so a
            // deletion in progress is left to finish.
            var jobsForAgentToCancel = JobIs.ForAnyOfAgents(SelectDependentAgentsIdsFrom(agentId))
                                          .AndNot(JobIs.OfType<IDeleteAgentJob>())
                                          .AndNot(JobIs.OfType<IDeleteRecoveryPointsJob>());
            // When recovery points are kept, export, backup, restore, checksum, rollup,
            // mountability and attachability jobs are also spared. Replication and other jobs are
            // still cancelled.
            if (!deleteRecoveryPoints)
            {
                jobsForAgentToCancel = jobsForAgentToCancel.AndNot(JobIs.AnyOfTypes<IExportJob, IBackupJob, IRestoreJob, IChecksumCheckJob>())
                                                           .AndNot(JobIs.AnyOfTypes<IRollupJob, IAgentRollupJob>())
                                                           .AndNot(JobIs.AnyOfTypes<IMountabilityCheckJob, IDatabaseMountabilityCheckJob>())
                                                           .AndNot(JobIs.AnyOfTypes<IAgentAttachabilityJob, IRecoveryPointAttachabilityJob, IDatabaseAttachabilityJob>());
            }

            return _jobOrganizer.CancelWhere(jobsForAgentToCancel);
        }

        /// <summary>
        /// This iterator is lazy, so cluster membership is read when the predicate enumerates it,
        /// not when the method is called. For example, node N with ParentClusterId C yields N then
        /// C; an agent that is not a cluster node yields only N.
        /// </summary>
        private IEnumerable<Guid> SelectDependentAgentsIdsFrom(Guid agentId)
        {
            yield return agentId;

            if (_agentsProvider.ClusterNodesAgents.ContainsKey(agentId))
            {
                yield return _agentsProvider.ClusterNodesAgents[agentId].ParentClusterId;
            }
        }
    }
}
