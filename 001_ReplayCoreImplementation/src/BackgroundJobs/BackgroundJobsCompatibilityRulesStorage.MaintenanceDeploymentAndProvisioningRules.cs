/*
 * Declares, for each of several background job types, which other job types it conflicts with and
 * under what condition, as part of a compatibility rules store split across partial files. Each
 * private property builds an array of factories with ItIsIncompatibleWith<T>, which pairs another
 * job type with a condition such as WhereJobsWorkWithSameRepository or InAnyCase. It then maps
 * every factory through CreateRuleFor<T> into a Rule for the job type named in that call. The
 * properties share no state and can be read in any order. Several pairs of job types name each
 * other, so their conflict is declared from both sides.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.ServiceHost.Implementation.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using AddHyperVServerAgentAutoDeployJob = Replay.Core.Implementation.HyperV.AddHyperVServerAgentAutoDeployJob;
using AgentMigrationJob = Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom.AgentMigrationJob;
using CheckRepositoryIntegrityJob = Replay.Core.Implementation.Repositories.Jobs.CheckRepositoryIntegrityJob;
using CloudReplicationJob = Replay.Core.Implementation.Replication.Cloud.CloudReplicationJob;
using CreateRepositoryJob = Replay.Core.Implementation.Repositories.Jobs.CreateRepositoryJob;
using DeleteRecoveryPointsJobBase = Replay.Core.Implementation.RecoveryPoints.DeleteJobs.DeleteRecoveryPointsJobBase;
using DeleteAgentJob = Replay.Core.Implementation.Agents.Jobs.DeleteAgentJob;
using DeleteHyperVServerJob = Replay.Core.Implementation.HyperV.DeleteHyperVServerJob;
using DeployCloudVirtualMachineJob = Replay.Core.Implementation.Cloud.Deployment.DeployCloudVirtualMachineJob;
using ExportJob = Replay.Core.Implementation.Export.ExportJob;
using IndexFileDeleteJob = Replay.Core.Implementation.DeferredDelete.Implementation.IndexFileDeleteJob;
using MaintainRepositoryJob = Replay.Core.Implementation.Repositories.Jobs.MaintainRepositoryJob;
using NightlyDeferredDeleteJob = Replay.Core.Implementation.DeferredDelete.Implementation.NightlyDeferredDeleteJob;
using PersistDedupeCacheJob = Replay.Core.Implementation.DedupeVolumeManager.Jobs.PersistDedupeCacheJob;
using RepositoryOptimizationJob = Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization.RepositoryOptimizationJob;
using ReplicationJob = Replay.Core.Implementation.Replication.Jobs.ReplicationJob;
using RemoteReplicationJob = Replay.Core.Implementation.Replication.Jobs.RemoteReplicationJob;
using RestoreJob = Replay.Core.Implementation.Backup.Jobs.RestoreJob;
using RollupJob = Replay.Core.Implementation.Rollup.RollupJob;
using RemoveSharedVirtualDisksJob = Replay.Core.Implementation.HyperV.RemoveSharedVirtualDisksJob;
using RestoreProvisioningJob = Replay.Core.Implementation.Appliance.Jobs.RestoreProvisioningJob;
using RollbackJob = Replay.Core.Implementation.Rollback.RollbackJob;
using StorageProvisioningJob = Replay.Core.Implementation.Appliance.Jobs.StorageProvisioningJob;
using TransferJob = Replay.Core.Implementation.Transfer.TransferJob;
using DeleteRecoveryPointsChainJob = Replay.Core.Implementation.RecoveryPoints.DeleteJobs.DeleteRecoveryPointsChainJob;
using DeleteVolumeImagesJob = Replay.Core.Implementation.RecoveryPoints.DeleteJobs.DeleteVolumeImagesJob;
using AdHocDeleteRecoveryPointsJob = Replay.Core.Implementation.RecoveryPoints.DeleteJobs.AdHocDeleteRecoveryPointsJob;
using DeleteAllRecoveryPointsJob = Replay.Core.Implementation.RecoveryPoints.DeleteJobs.DeleteAllRecoveryPointsJob;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
    {
        #region Repository Optimization Job

        /// <summary>
        /// Gives ten rules for RepositoryOptimizationJob, all tied to the same condition: the other
        /// job works with the same repository. The list includes a conflict with itself, so two
        /// optimizations are checked against each other only when they share a repository. In type
        /// arguments such as ItIsIncompatibleWith&lt;RepositoryOptimizationJob&gt;, the name
        /// resolves to the aliased job type, not to this property, because C# looks up only types
        /// there.
        /// </summary>
        private IEnumerable<Rule> RepositoryOptimizationJob
        {
            get
            {
                // Select is deferred, so CreateRuleFor runs again each time the returned sequence
                // is enumerated, and every read of the property builds a new array. Each array
                // entry becomes exactly one Rule, so this property yields ten. Adding a conflict
                // means adding one entry here.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               { ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<DeleteVolumeImagesJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<AdHocDeleteRecoveryPointsJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<DeleteAllRecoveryPointsJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<DeleteRecoveryPointsChainJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<CreateRepositoryJob>(WhereJobsWorkWithSameRepository),
                                               }.Select(CreateRuleFor<RepositoryOptimizationJob>);
            }
        }

        #endregion

        #region Index File Delete Job

        /// <summary>
        /// Mirrors NightlyDeferredDeleteJob: each lists the other under the same-repository
        /// condition. Rollup also uses the same-repository condition here.
        /// </summary>
        private IEnumerable<Rule> IndexFileDeleteJob
        {
            get
            {
                // The transfer and the three replication job types are not matched by repository
                // here. They use WhereJobWorksWithIndexFileDeleteJob, which is a narrower check
                // than the one NightlyDeferredDeleteJob applies to the same four types.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               { ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<TransferJob>(WhereJobWorksWithIndexFileDeleteJob),
                                                 ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobWorksWithIndexFileDeleteJob),
                                                 ItIsIncompatibleWith<CloudReplicationJob>(WhereJobWorksWithIndexFileDeleteJob),
                                                 ItIsIncompatibleWith<ReplicationJob>(WhereJobWorksWithIndexFileDeleteJob),
                                                 ItIsIncompatibleWith<NightlyDeferredDeleteJob>(WhereJobsWorkWithSameRepository),
                                               }.Select(CreateRuleFor<IndexFileDeleteJob>);
            }
        }

        #endregion

        #region Nightly Deferred Delete Job

        /// <summary>
        /// Every one of the six rules uses the same-repository condition, including the transfer
        /// and replication jobs that IndexFileDeleteJob matches with its own predicate.
        /// </summary>
        private IEnumerable<Rule> NightlyDeferredDeleteJob
        {
            get
            {
                // Entries map one-to-one onto Rules for NightlyDeferredDeleteJob, so this yields
                // six rules.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               { ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<ReplicationJob>(WhereJobsWorkWithSameRepository),
                                                 ItIsIncompatibleWith<IndexFileDeleteJob>(WhereJobsWorkWithSameRepository),
                                               }.Select(CreateRuleFor<NightlyDeferredDeleteJob>);
            }
        }

        #endregion

        #region Persist Dedupe Cache Job

        /// <summary>
        /// Gives two rules. One is tied to RollbackJob through
        /// WherePendingJobNeverCanWorkDuringRunningJob. The other is a conflict with another
        /// PersistDedupeCacheJob under InAnyCase, which passes no repository or agent predicate,
        /// unlike most other rules in this file.
        /// </summary>
        private IEnumerable<Rule> PersistDedupeCacheJob
        {
            get
            {
                // Unlike the repository-scoped lists, neither entry here filters by repository or
                // agent.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               { ItIsIncompatibleWith<RollbackJob>(WherePendingJobNeverCanWorkDuringRunningJob),
                                                 ItIsIncompatibleWith<PersistDedupeCacheJob>(InAnyCase),
                                               }.Select(CreateRuleFor<PersistDedupeCacheJob>);
            }
        }

        #endregion

        #region Collect Server Logs Job
        /// <summary>
        /// Returns an empty sequence, so CollectServerLogsJob contributes no rules of its own. Any
        /// conflict it has can come only from rules declared for other job types that name it.
        /// </summary>
        private IEnumerable<Rule> CollectServerLogsJob
        {
            get
            {
                // yield break makes this getter an iterator that ends at once; callers get an
                // empty sequence, not null.
                yield break;
            }
        }
        #endregion

        #region Agent Repository Migration Job

        /// <summary>
        /// Although the property name differs, these rules are created for AgentMigrationJob, the
        /// type passed to CreateRuleFor below. Most entries match on the same agent.
        /// RepositoryOptimizationJob and CheckRepositoryIntegrityJob instead match on the same
        /// repository.
        /// </summary>
        private IEnumerable<Rule> AgentRepositoryMigrationJob
        {
            get
            {
                // AgentMigrationJob appears twice, once per condition. This yields two separate
                // Rules, one keyed on agent and one on repository, so the list produces eleven
                // rules from eleven entries.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               {
                                                   ItIsIncompatibleWith<RestoreJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
                                                   ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
                                                   ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgent),
                                                   ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameRepository),
                                               }.Select(CreateRuleFor<AgentMigrationJob>);
            }
        }

        #endregion

        #region Deploy Cloud Virtual Machine Job

        /// <summary>
        /// Gives three rules for DeployCloudVirtualMachineJob. One conflict is with ExportJob when
        /// both use the same virtual machine. The other two are with another deploy job: one when
        /// they share a cloud service and one when they share a target container.
        /// </summary>
        private IEnumerable<Rule> DeployCloudVirtualMachineJob
        {
            get
            {
                // The two self-conflicts are separate entries, each a Rule of its own with a
                // single condition, not one rule that tests both.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               {
                                                   ItIsIncompatibleWith<ExportJob>(WhereExportJobAndDeployCloudVirtualMachineJobWorkWithTheSameVirtualMachine),
                                                   ItIsIncompatibleWith<DeployCloudVirtualMachineJob>(WhereJobWorkWithSameCloudService),
                                                   ItIsIncompatibleWith<DeployCloudVirtualMachineJob>(WhereJobWorkWithSameTargetContainer)
                                               }.Select(CreateRuleFor<DeployCloudVirtualMachineJob>);
            }
        }

        #endregion

        #region Add Hyper-V Server Agent Auto Deploy Job

        /// <summary>
        /// Mirrors DeleteAgentJob on the same-agent condition. It also conflicts with
        /// RemoveSharedVirtualDisksJob when both touch the same shared virtual disks.
        /// </summary>
        private IEnumerable<Rule> AddHyperVServerAgentAutoDeployJob
        {
            get
            {
                // Two entries yield two Rules for AddHyperVServerAgentAutoDeployJob.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                               {
                                   ItIsIncompatibleWith<DeleteAgentJob>(WhereJobsWorkWithSameAgent),
                                   ItIsIncompatibleWith<RemoveSharedVirtualDisksJob>(WhereJobsWorkWithSameSharedVirtualDisks)
                               }.Select(CreateRuleFor<AddHyperVServerAgentAutoDeployJob>);
            }
        }

        #endregion

        #region Delete Agent Job

        /// <summary>
        /// The same-agent rule against AddHyperVServerAgentAutoDeployJob is the counterpart of the
        /// rule declared above. The DeleteHyperVServerJob conflict uses
        /// WhileHyperVClusterNodesAreDeleting instead of an agent or repository match.
        /// </summary>
        private IEnumerable<Rule> DeleteAgentJob
        {
            get
            {
                // Two entries yield two Rules for DeleteAgentJob.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                               {
                                   ItIsIncompatibleWith<AddHyperVServerAgentAutoDeployJob>(WhereJobsWorkWithSameAgent),
                                   ItIsIncompatibleWith<DeleteHyperVServerJob>(WhileHyperVClusterNodesAreDeleting)
                               }.Select(CreateRuleFor<DeleteAgentJob>);
            }
        }

        #endregion

        #region Storage Provisioning Job

        /// <summary>
        /// Mirrors RestoreProvisioningJob: both list themselves and each other under InAnyCase.
        /// Every pairing of the two provisioning job types is thus declared with no repository or
        /// agent filter.
        /// </summary>
        private IEnumerable<Rule> StorageProvisioningJob
        {
            get
            {
                // Two entries yield two Rules for StorageProvisioningJob. The first is its
                // conflict with another StorageProvisioningJob.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               {
                                                   ItIsIncompatibleWith<StorageProvisioningJob>(InAnyCase),
                                                   ItIsIncompatibleWith<RestoreProvisioningJob>(InAnyCase),
                                               }.Select(CreateRuleFor<StorageProvisioningJob>);
            }
        }

        #endregion

        #region Restore Provisioning Job

        /// <summary>
        /// Counterpart of StorageProvisioningJob's rules with the entry order reversed. Adding a
        /// new conflict to only one of the two would leave the pair declared from one side.
        /// </summary>
        private IEnumerable<Rule> RestoreProvisioningJob
        {
            get
            {
                // Two entries yield two Rules for RestoreProvisioningJob, both under InAnyCase.
                return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
                                               {
                                                   ItIsIncompatibleWith<RestoreProvisioningJob>(InAnyCase),
                                                   ItIsIncompatibleWith<StorageProvisioningJob>(InAnyCase),
                                               }.Select(CreateRuleFor<RestoreProvisioningJob>);
            }
        }

        #endregion
    }
}
