/*
 * Defines, for each of several job types, the set of rules describing which other job types it
 * conflicts with and under what condition. Each private property builds an array of
 * ItIsIncompatibleWith<T>(condition) entries, one per other job type and condition. It then
 * projects that array through CreateRuleFor<Owner>, where Owner is the job the property is named
 * after. Because the array is built inside the getter and Select is deferred, every read returns a
 * new lazy sequence, and rules are created only when it is enumerated. Inside the generic
 * arguments, names such as RollbackJob bind to the job types and not to these same-named
 * properties, because type-argument lookup considers only types.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Oracle.EnableArchiveLogMode;
using Replay.Core.Implementation.Oracle.LogTruncation;
using Replay.Core.Implementation.Oracle.Remount;
using Replay.Core.Implementation.PushInstall;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Transfer;
using Replay.ServiceHost.Implementation.Services;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

#pragma warning disable 1591

namespace Replay.Core.Implementation.BackgroundJobs
{
    public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
    {
        /// <summary>
        /// Rollback rules: most entries use WhereJobsWorkWithSameAgent, but TransferJob uses the
        /// broader same-agent-or-same-target-agent condition. RollbackJob and TransferJob each get
        /// a second entry with the Hyper-V disk-id condition. Every array element becomes its own
        /// Rule, so a job type listed twice yields two separate rules.
        /// </summary>
        private IEnumerable<Rule> RollbackJob
        {
            get
            {
                // Select keeps array order, so the rules are produced in the order the entries are
                // listed.
                return new[]
                {
                    ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgentOrTargetAgentIsTheSame),
                    ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RollbackJob>(WhereHyperVRollbackRunningForAgentWithTheSameDiskId),
                    ItIsIncompatibleWith<TransferJob>(WhereHyperVRollbackRunningForAgentWithTheSameDiskId),
                    ItIsIncompatibleWith<OracleLogTruncationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<OracleRemountJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<EnableArchiveLogModeJob>(WhereJobsWorkWithSameAgent)
                }.Select(CreateRuleFor<RollbackJob>);
            }
        }

        /// <summary>
        /// Remount rules, all under WhereJobsWorkWithSameAgent, pair this job with another remount,
        /// a rollback, a transfer, a log truncation or an archive-log-mode job.
        /// </summary>
        private IEnumerable<Rule> OracleRemountJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<OracleRemountJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<OracleLogTruncationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<EnableArchiveLogModeJob>(WhereJobsWorkWithSameAgent)
                }.Select(CreateRuleFor<OracleRemountJob>);
            }
        }

        /// <summary>
        /// Log truncation rules, all under WhereJobsWorkWithSameAgent, pair this job with rollback,
        /// transfer, remount and archive-log-mode jobs.
        /// </summary>
        private IEnumerable<Rule> OracleLogTruncationJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<OracleRemountJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<EnableArchiveLogModeJob>(WhereJobsWorkWithSameAgent)
                }.Select(CreateRuleFor<OracleLogTruncationJob>);
            }
        } 
        
        /// <summary>
        /// Lists the same five job types as the remount set in a different order, each under
        /// WhereJobsWorkWithSameAgent.
        /// </summary>
        private IEnumerable<Rule> EnableArchiveLogModeJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<EnableArchiveLogModeJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<OracleRemountJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<OracleLogTruncationJob>(WhereJobsWorkWithSameAgent)
                }.Select(CreateRuleFor<EnableArchiveLogModeJob>);
            }
        }

        /// <summary>
        /// The largest set, with 19 entries, and it mixes three scopes. Most entries use the
        /// same-agent condition. MaintainRepositoryJob, CheckRepositoryIntegrityJob,
        /// IndexFileDeleteJob and NightlyDeferredDeleteJob use the same-repository condition, and
        /// MaintainRepositoryJob also gets a second entry for a rollup that includes a relocate.
        /// CheckAgentRecoveryPointsJob is matched on intersecting volume images rather than on the
        /// whole agent.
        /// </summary>
        private IEnumerable<Rule> RollupJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<ChecksumCheckJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<PushInstallJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<ReplicationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RestoreJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<MaintainRepositoryJob>(WhereRollupIncludesRelocateWithSameRepository),
                    ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<BackupJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgent),
                    ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithIntersectedVolumeImages),
                    ItIsIncompatibleWith<IndexFileDeleteJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<NightlyDeferredDeleteJob>(WhereJobsWorkWithSameRepository)
                }.Select(CreateRuleFor<RollupJob>);
            }
        }

        /// <summary>
        /// Reanimate rules are scoped to the repository, except for TransferJob, which is matched
        /// by WhereJobsWorkWithSameHyperVHost instead.
        /// </summary>
        private IEnumerable<Rule> RepositoryReanimateJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<RepositoryReanimateJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameHyperVHost),
                    ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<CreateRepositoryJob>(WhereJobsWorkWithSameRepository)
                }.Select(CreateRuleFor<RepositoryReanimateJob>);
            }
        }

        /// <summary>
        /// Against itself, the upgrade uses WhereJobsWorkForbiddenWithSameRepository. Against
        /// restart, reanimate, maintenance and integrity-check jobs it uses the separate
        /// WhereJobsWorkWithSameRepository condition.
        /// </summary>
        private IEnumerable<Rule> O3EServiceUpgradeJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<O3EServiceUpgradeJob>(WhereJobsWorkForbiddenWithSameRepository),
                    ItIsIncompatibleWith<O3EServerRestartJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<RepositoryReanimateJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository)
                }.Select(CreateRuleFor<O3EServiceUpgradeJob>);
            }
        }
        /// <summary>
        /// Restart uses the Forbidden variant against both O3E job types and
        /// WhereJobsWorkWithSameRepository only against integrity checks. The restart/upgrade pair
        /// therefore appears both here and in the upgrade set, with different conditions. The
        /// trailing comma in the initializer is allowed and adds no element.
        /// </summary>
        private IEnumerable<Rule> O3EServerRestartJob
        {
            get
            {
                return new[]
                {
                    ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                    ItIsIncompatibleWith<O3EServiceUpgradeJob>(WhereJobsWorkForbiddenWithSameRepository),
                    ItIsIncompatibleWith<O3EServerRestartJob>(WhereJobsWorkForbiddenWithSameRepository),
                }.Select(CreateRuleFor<O3EServerRestartJob>);
            }
        }

        /// <summary>
        /// Unlike the other properties, this one is static and auto-implemented, with a getter, a
        /// setter and no initializer, so it reads null until it is assigned. The attribute
        /// suppresses the analyzer warning about uncalled private code.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Not one should call it here")]
        private static IEnumerable<Rule> TransferJob { get; set; }
    }
}
