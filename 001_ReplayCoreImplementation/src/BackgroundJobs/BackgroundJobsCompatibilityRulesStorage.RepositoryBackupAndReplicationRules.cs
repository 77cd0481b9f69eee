/*
 * Declares which other background jobs cannot run alongside each of several job types, as private
 * IEnumerable<Rule> properties of this partial class. Most properties list entries of the form
 * ItIsIncompatibleWith<OtherJob>(condition) and map each through CreateRuleFor<TJob>, where TJob
 * is the job being started. Each entry is a curried function that takes the job to execute first
 * and the other job second, and yields a JobsCompatibilityInfo. The mountability check rule
 * instead writes its condition inline and compares exchange check case ids. Each property builds a
 * new array and a deferred Select on every access, so reads share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Mounts;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Sql;
using Replay.Core.Implementation.Transfer;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
    {
        #region Jobs rules

        /// <summary>
        /// Every entry uses the same-repository condition, so creating a repository conflicts with
        /// another creation, maintenance, optimization or reanimation only when both jobs target
        /// the same repository.
        /// </summary>
        private IEnumerable<Rule> CreateRepositoryJob => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
            {
                ItIsIncompatibleWith<CreateRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<RepositoryReanimateJob>(WhereJobsWorkWithSameRepository)
            }.Select(CreateRuleFor<CreateRepositoryJob>);

        /// <summary>
        /// An integrity check also blocks a second integrity check on the same repository, and an
        /// agent migration whose repository matches.
        /// </summary>
        private IEnumerable<Rule> CheckRepositoryIntegrityJob
            => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                    {
                        ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                        ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                        ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
                        ItIsIncompatibleWith<RepositoryReanimateJob>(WhereJobsWorkWithSameRepository),
                        ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameRepository)
                    }
                .Select(CreateRuleFor<CheckRepositoryIntegrityJob>);

        /// <summary>
        /// The conditions differ by partner. Exchange checks, exports and rollbacks conflict only
        /// on intersecting volume images. Maintenance and integrity checks conflict on a shared
        /// repository. Another nightly or recovery point attachability job conflicts on the same
        /// agent or when agent-side attachability is disabled. A transfer conflicts only when the
        /// agent matches and agent-side attachability is enabled.
        /// </summary>
        private IEnumerable<Rule> NightlyAttachabilityJob => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
            {
                ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithIntersectedVolumeImages),
                ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithIntersectedVolumeImages),
                ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled),
                ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled),
                ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithIntersectedVolumeImages),
                ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgentAndAgentSideAttachabilityEnabled),
            }.Select(CreateRuleFor<NightlyAttachabilityJob>);

        /// <summary>
        /// Replication conflicts with another ReplicationJob only under the
        /// same-agent-and-slave-core condition, so two replications of one agent can pass this rule
        /// if the slave core condition does not hold. Remote and cloud replication conflict on the
        /// agent alone.
        /// </summary>
        private IEnumerable<Rule> ReplicationJob => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
            {
                ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<RestoreJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<ReplicationJob>(WhereJobsWorkWithSameAgentAndSlaveCore),
                ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<DownloadExchangeDllsJob>(WhereReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls),
                ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgentDuringAgentMigration),
                ItIsIncompatibleWith<IndexFileDeleteJob>(WhereJobWorksWithIndexFileDeleteJob),
                ItIsIncompatibleWith<NightlyDeferredDeleteJob>(WhereJobsWorkWithSameRepository)
            }.Select(CreateRuleFor<ReplicationJob>);

        /// <summary>
        /// Taken from ExchangeCheckCase so that the ids built below match the format
        /// ExchangeCheckCase uses.
        /// </summary>
        private const string IdSuffixSeparator = ExchangeCheckCase.IdSuffixSeparator;

        /// <summary>
        /// Holds the ExchangeCheckCase all-volumes marker as a compile-time constant so it can be
        /// appended to MountabilityCheckIdPrefix.
        /// </summary>
        private static class Constants
        {
            public const string ALL_VOLUMES = ExchangeCheckCase.AllVolumes;
        }

        /// <summary>
        /// Written as an iterator that yields a single rule, because its condition is too specific
        /// for the shared ItIsIncompatibleWith helpers.
        /// </summary>
        private IEnumerable<Rule> MountabilityCheckJob
        {
            get
            {
                // Both parts are constants, so the prefix is concatenated at compile time.
                // Appending Constants.ALL_VOLUMES to it gives the case id that marks a check of
                // all volumes.
                const string MountabilityCheckIdPrefix = ExchangeCheckCase.PubliclyAccessibleId + IdSuffixSeparator;

                // Returning null means this rule raises no objection. Returning a
                // JobsCompatibilityInfo with false reports a conflict and its message.
                yield return CreateRuleFor<MountabilityCheckJob>(

                    jobToExecute => itIsIncompatibleWith =>
                    {
                        // The is test is false for a null other job, so null and
                        // non-exchange-check jobs never conflict here.
                        if (!(itIsIncompatibleWith is ExchangeCheckJobBase))
                        {
                            return null;
                        }
                        // Continues only if at least one of the two jobs is the all-volumes check.
                        // An exchange check job that is not a MountabilityCheckJob gives null
                        // through as, which never equals the all-volumes id, so it can conflict
                        // only when the job to execute checks all volumes. The direct cast throws
                        // InvalidCastException if jobToExecute is not a MountabilityCheckJob.
                        if ((itIsIncompatibleWith as MountabilityCheckJob)?.ExchangeCheckCaseId !=
                            MountabilityCheckIdPrefix + Constants.ALL_VOLUMES
                            && ((MountabilityCheckJob)jobToExecute).ExchangeCheckCaseId
                            != MountabilityCheckIdPrefix + Constants.ALL_VOLUMES)
                        {
                            return null;
                        }
                        // Trace with prefix P: if both ids are P+ALL_VOLUMES, the ids match and
                        // the same-check message is returned. If the job to execute is
                        // P+ALL_VOLUMES and the other is a MountabilityCheckJob with id P+x, the
                        // ids differ and the all-volumes message is returned.
                        return (itIsIncompatibleWith as MountabilityCheckJob)?.ExchangeCheckCaseId ==
                               ((MountabilityCheckJob)jobToExecute).ExchangeCheckCaseId
                            ? new JobsCompatibilityInfo(false, "Cannot run the same mountability check.")
                            : new JobsCompatibilityInfo(
                                false,
                                "Cannot start MountabilityCheckJob that checks all volumes because some other MountabilityCheckJob with the same machine Id is running.");
                    });
            }
        }

        /// <summary>
        /// A backup blocks another BackupJob only when both write an archive to the same location.
        /// The other partners conflict on the same agent or the same repository.
        /// </summary>
        private IEnumerable<Rule> BackupJob => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
            {
                ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<BackupJob>(WhereTwoBackupJobsCreateArchiveToTheSameLocation),
                ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent)
            }.Select(CreateRuleFor<BackupJob>);

        /// <summary>
        /// Unlike the other properties, these rules are built for DeleteRecoveryPointsJobBase
        /// rather than a concrete job type. Almost every partner conflicts on the same agent.
        /// Maintenance, integrity checks and repository optimization conflict on a shared
        /// repository instead.
        /// </summary>
        private IEnumerable<Rule> DeleteRecoveryPointsJob => new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
            {
                ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<LocalMountRecoveryPointJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent), // don't allow two delete jobs to work with the same agent
                ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<BackupJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<ReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<RestoreJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgent),
                ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
                ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent)
            }.Select(CreateRuleFor<DeleteRecoveryPointsJobBase>);
        #endregion
    }
}
