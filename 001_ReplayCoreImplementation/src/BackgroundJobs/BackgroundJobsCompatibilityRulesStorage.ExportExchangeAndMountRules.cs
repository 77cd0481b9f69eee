/*
 * Declares which background job types must not run together, in the part of the partial class that
 * covers Exchange DLL download, export, Exchange checks, push install, attachability and local
 * mount jobs. Each private property builds an array of pairs from ItIsIncompatibleWith<T>, each
 * naming another job type and a condition. It then maps every pair through CreateRuleFor<X>, where
 * X is the job type the property is named after. Because Select is deferred, CreateRuleFor only
 * runs when the returned sequence is enumerated, and it runs again on each enumeration.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.Cloud.Deployment;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.Mounts;
using Replay.Core.Implementation.PushInstall;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.Core.Implementation.Replication.Cloud;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Sql;
using Replay.Core.Implementation.Transfer;
using Replay.ServiceHost.Implementation.Services;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.BackgroundJobs
{
	public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
	{
		#region DownloadExchangeDllsJob rules

		/// <summary>
		/// The array is rebuilt each time this property is read, so callers get fresh pairs rather
		/// than a cached list. It holds two entries against DownloadExchangeDllsJob itself, with
		/// different conditions, and each becomes its own Rule. Replication jobs are paired through
		/// conditions written specifically for their combination with this job type, not through a
		/// shared agent or volume check.
		/// </summary>
		private IEnumerable<Rule> DownloadExchangeDllsJob =>
			new[]
			{
				ItIsIncompatibleWith<DownloadExchangeDllsJob>(WhereTwoDownloadExchangeDllJobsWorkWithSameExchangeDlls),
				ItIsIncompatibleWith<DownloadExchangeDllsJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<ReplicationJob>(WhereReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls),
				ItIsIncompatibleWith<RemoteReplicationJob>(WhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls),
			}.Select(CreateRuleFor<DownloadExchangeDllsJob>);

		#endregion DownloadExchangeDllsJob rules

		#region ExportJob rules

		/// <summary>
		/// Two entries target ExportJob itself: one uses WhereJobsWorkWithIntersectedVolumeImages
		/// and the other WhereJobsWorkWithSameTargetLocationForVirtualBox, giving two separate
		/// rules. The repository jobs are paired through WhereJobsWorkWithSameRepository, and the
		/// two replication jobs through WhereJobsWorkWithSameAgentAndOldReplicationMode. Adding a
		/// pair here only extends this list; no other type's list gains an entry.
		/// </summary>
		private IEnumerable<Rule> ExportJob =>
			new[]
			{
				ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithSameTargetLocationForVirtualBox),
				ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<DeployCloudVirtualMachineJob>(WhereExportJobAndDeployCloudVirtualMachineJobWorkWithTheSameVirtualMachine),
				ItIsIncompatibleWith<RemoteReplicationJob>(WhereJobsWorkWithSameAgentAndOldReplicationMode),
				ItIsIncompatibleWith<CloudReplicationJob>(WhereJobsWorkWithSameAgentAndOldReplicationMode),
			}.Select(CreateRuleFor<ExportJob>);

		#endregion ExportJob rules

		#region ExchangeCheckJobBase rules

		/// <summary>
		/// ExchangeCheckJobBase appears as both the owner and a listed partner, so two jobs of that
		/// type are tested against each other with WhereJobsWorkWithIntersectedVolumeImages. Each
		/// partner type appears once in this list.
		/// </summary>
		private IEnumerable<Rule> ExchangeCheckJobBase =>
			new[]
			{
				ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<LocalMountRecoveryPointJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
			}.Select(CreateRuleFor<ExchangeCheckJobBase>);

		#endregion ExchangeCheckJobBase rules

		#region PushInstallJob rules

		/// <summary>
		/// Every pair in this list uses the same condition, WhereJobsWorkWithSameAgent.
		/// PushInstallJob is also paired with itself.
		/// </summary>
		private IEnumerable<Rule> PushInstallJob =>
			new[]
			{
				ItIsIncompatibleWith<PushInstallJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<DownloadExchangeDllsJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithSameAgent),
			}.Select(CreateRuleFor<PushInstallJob>);

		#endregion PushInstallJob rules

		#region RecoveryPointAttachabilityJob rules

		/// <summary>
		/// Not all pairs here use the same condition. RecoveryPointAttachabilityJob and
		/// NightlyAttachabilityJob use WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled.
		/// TransferJob uses WhereJobsWorkWithSameAgentAndAgentSideAttachabilityEnabled. The
		/// remaining partners are tested on agent, repository or intersected volume images.
		/// Changing one of these conditions changes only that one rule.
		/// </summary>
		private IEnumerable<Rule> RecoveryPointAttachabilityJob =>
			new[]
			{
				ItIsIncompatibleWith<CheckAgentRecoveryPointsJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled),
				ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled),
				ItIsIncompatibleWith<TransferJob>(WhereJobsWorkWithSameAgentAndAgentSideAttachabilityEnabled),
				ItIsIncompatibleWith<DeleteAgentJob>(WhereJobsWorkWithSameAgent),
			}.Select(CreateRuleFor<RecoveryPointAttachabilityJob>);

		#endregion RecoveryPointAttachabilityJob rules

		#region LocalMountRecoveryPointJob rules

		/// <summary>
		/// LocalMountRecoveryPointJob is paired with itself twice, once through
		/// WhereJobsWorkWithSameAgent and once through WhereJobsWorkWithIntersectedVolumeImages, so
		/// CreateRuleFor produces two distinct rules for that pairing. Removing either entry drops
		/// only that condition.
		/// </summary>
		private IEnumerable<Rule> LocalMountRecoveryPointJob =>
			new[]
			{
				ItIsIncompatibleWith<RecoveryPointAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<DeleteRecoveryPointsJobBase>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<ExchangeCheckJobBase>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<MaintainRepositoryJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<CheckRepositoryIntegrityJob>(WhereJobsWorkWithSameRepository),
				ItIsIncompatibleWith<RollupJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<ExportJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<LocalMountRecoveryPointJob>(WhereJobsWorkWithSameAgent),
				ItIsIncompatibleWith<LocalMountRecoveryPointJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<RollbackJob>(WhereJobsWorkWithIntersectedVolumeImages),
				ItIsIncompatibleWith<NightlyAttachabilityJob>(WhereJobsWorkWithIntersectedVolumeImages),
			}.Select(CreateRuleFor<LocalMountRecoveryPointJob>);

		#endregion LocalMountRecoveryPointJob rules
	}
}
