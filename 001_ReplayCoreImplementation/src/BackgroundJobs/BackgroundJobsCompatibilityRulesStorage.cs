/*
 * Declares, for several background job types, which other job types each may not run alongside and
 * under what condition. Each rule-set property builds a fresh array of
 * ItIsIncompatibleWith<T>(condition) entries, pairing a job type with a predicate such as same
 * agent, same repository or InAnyCase. It then projects the array through CreateRuleFor<X>, which
 * binds the entries to the job type X that owns the set. The injected agent, configuration,
 * white-labeling and repository services are held for the condition methods to use.
 */
#define CODE_ANALYSIS

using Replay.ServiceHost.Implementation.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.AutomaticUpdate;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Sql;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.BackgroundJobs
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
		Justification = "Appleared after migration to latest CA")]
	public partial class BackgroundJobsCompatibilityRulesStorage :
		BaseService, IBackgroundJobsCompatibilityRulesStorage
	{
		private const string NightlyDeferredDeleteJobConfigurationName = "NightlyDeferredDelete";
		private const int HyperVAgentlessWithoutAttachAgentVersion = 7;
        /// <summary>
        /// Built once in the constructor from the factory, so every rule evaluated by this instance
        /// shares the same retriever.
        /// </summary>
        private readonly IBackgroundJobRepositoriesRetriever _backgroundJobRepositoriesRetriever;
		private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;
		private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Keyed by job type; each value takes one job and returns a function that, given a second
        /// job, yields their JobsCompatibilityInfo, so a lookup needs both jobs in a fixed order.
        /// </summary>
        private Dictionary<Type, Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>> _storage;

		public BackgroundJobsCompatibilityRulesStorage(
			IBackgroundJobRepositoriesRetrieverFactory backgroundJobRepositoriesRetrieverFactory,
			IWhiteLabelingService whiteLabelingService,
			IConfigurationService configurationService,
			IAgentsProvider agentsProvider)
		{
			_backgroundJobRepositoriesRetriever = backgroundJobRepositoriesRetrieverFactory.Create();
			_whiteLabelingService = whiteLabelingService;
			_configurationService = configurationService;
			_agentsProvider = agentsProvider;
		}

		/// <summary>
		/// Because these properties are expression-bodied, each read allocates a new array and a
		/// deferred Select, so CreateRuleFor runs only when the result is enumerated, and runs
		/// again on every enumeration. This set mixes scopes: most clashes are per agent,
		/// repository maintenance and integrity checks are per repository, and rollup clashes only
		/// when volume images intersect.
		/// </summary>
		private IEnumerable<Rule> CheckAgentRecoveryPointsJob => new[]
		{
			ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithIntersectedVolumeImages)
		}.Select(CreateRuleFor<CheckAgentRecoveryPointsJob>);

		/// <summary>
		/// Rules bound to the BackgroundJob type itself. AutoUpdateJob blocks it unconditionally.
		/// O3EServiceUpgradeJob appears twice, once per condition, so either a shared repository
		/// agent or a shared repository is enough to mark the pair incompatible.
		/// </summary>
		private IEnumerable<Rule> BackgroundJob => new[]
		{
			ItIsIncompatibleWith<AutoUpdateJob>(InAnyCase),
			ItIsIncompatibleWith<DeleteRepositoryJob>(WhereJobsWorkForbiddenWithSameRepository),
			ItIsIncompatibleWith<O3EServerRestartJob>(WhereJobsWorkForbiddenWithSameRepository),
			ItIsIncompatibleWith<O3EServiceUpgradeJob>(WhereJobsWorkWithSameRepositoryAgent),
			ItIsIncompatibleWith<O3EServiceUpgradeJob>(WhereJobsWorkWithSameRepository)
		}.Select(CreateRuleFor<BackgroundJob>);

		/// <summary>
		/// The type is written as Backup.Jobs.RestoreJob so the reference resolves to that
		/// namespace's class rather than to this property of the same name. Repository maintenance
		/// and integrity checks block a restore regardless of agent, while most other clashes need
		/// the same agent.
		/// </summary>
		private IEnumerable<Rule> RestoreJob => new[]
		{
			ItIsIncompatibleWith<Backup.Jobs.RestoreJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<MaintainRepositoryJob>(InAnyCase),
			ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(InAnyCase),
			ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgentDuringAgentMigration),
			ItIsIncompatibleWith<CreateRepositoryJob>(WhereJobsWorkWithSameRepository)
		}.Select(CreateRuleFor<Backup.Jobs.RestoreJob>);

		/// <summary>
		/// Returns an empty set, so this storage declares no incompatibilities for this job type.
		/// Enumerating it yields nothing, and no CreateRuleFor call is made.
		/// </summary>
		private IEnumerable<Rule> BootCdBuilderJob
		{
			get { return new Rule[0]; }
		}

		/// <summary>
		/// Empty set, as for BootCdBuilderJob.
		/// </summary>
		private IEnumerable<Rule> ChecksumCheckJob
		{
			get { return new Rule[0]; }
		}

		/// <summary>
		/// Empty set, as for BootCdBuilderJob.
		/// </summary>
		private IEnumerable<Rule> ParentBackgroundJob
		{
			get { return new Rule[0]; }
		}

		/// <summary>
		/// Two remote replications are checked twice: they clash when they share an agent, and also
		/// when they use the same Exchange DLLs, even on different agents. Export is blocked only
		/// on the same agent in the old replication mode.
		/// </summary>
		private IEnumerable<Rule> RemoteReplicationJob => new[]
		{
			ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<Backup.Jobs.RestoreJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RemoteReplicationJob>(WhereTwoRemoteReplicationJobsWorkWithSameExchangeDlls),
			ItIsIncompatibleWith<DownloadExchangeDllsJob>(
				WhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls),
			ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgentDuringAgentMigration),
			ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameAgentAndOldReplicationMode),
			ItIsIncompatibleWith<IndexFileDeleteJob>(WhereJobWorksWithIndexFileDeleteJob),
			ItIsIncompatibleWith<NightlyDeferredDeleteJob>(WhereJobsWorkWithSameRepository)
		}.Select(CreateRuleFor<RemoteReplicationJob>);

		/// <summary>
		/// Largely mirrors the remote replication set, with one difference. A second
		/// CloudReplicationJob is blocked InAnyCase, so only one cloud replication can run at a
		/// time. Remote replications clash only per agent.
		/// </summary>
		private IEnumerable<Rule> CloudReplicationJob => new[]
		{
			ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<Backup.Jobs.RestoreJob>(WhereJobsWorkWithSameAgent),
			ItIsIncompatibleWith<CloudReplicationJob>(InAnyCase),
			ItIsIncompatibleWith<DownloadExchangeDllsJob>(
				WhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls),
			ItIsIncompatibleWith<AgentMigrationJob>(WhereJobsWorkWithSameAgentDuringAgentMigration),
			ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameAgentAndOldReplicationMode),
			ItIsIncompatibleWith<IndexFileDeleteJob>(WhereJobWorksWithIndexFileDeleteJob),
			ItIsIncompatibleWith<NightlyDeferredDeleteJob>(WhereJobsWorkWithSameRepository)
		}.Select(CreateRuleFor<CloudReplicationJob>);

		/// <summary>
		/// Every entry uses WhereJobsWorkWithSameRepository, so maintenance on one repository never
		/// blocks jobs on another. Two maintenance jobs on the same repository also exclude each
		/// other.
		/// </summary>
		private IEnumerable<Rule> MaintainRepositoryJob => new[]
		{
			ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<RepositoryOptimizationJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<RepositoryReanimateJob>(WhereJobsWorkWithSameRepository),
			ItIsIncompatibleWith<CreateRepositoryJob>(WhereJobsWorkWithSameRepository)
		}.Select(CreateRuleFor<MaintainRepositoryJob>);
	}
}
