/*
 * Builds and queries a table of rules that decide whether a pending background job may run beside
 * a running one. Initialize gathers rule groups from per-job-type properties into _storage, which
 * maps each job type to a factory: given a pending job, the factory returns an inspector for a
 * running job. SelectJobsCompatibilityInfo walks the pending job's class chain, chains every
 * matching inspector, and returns the first non-null incompatibility or null. The Where... methods
 * are the conditions the rules test, comparing the two jobs by agents, repositories, volume
 * images, Azure services and containers, or export hosts. Initialize must run before any lookup,
 * because _storage is filled there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.Cloud;
using Replay.Core.Implementation.Cloud.Deployment;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.HyperV;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.BackgroundJobs
{
	public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
	{
		/// <summary>
		/// Rule group for RemoveSharedVirtualDisksJob: a single entry that pairs it with
		/// AddHyperVServerAgentAutoDeployJob under the shared-virtual-disks condition.
		/// </summary>
		private IEnumerable<Rule> RemoveSharedVirtualDisksJob
		{
			get
			{
				// Select is lazy, so CreateRuleFor runs again each time the sequence is
				// enumerated: by Any and First in Initialize, and by each call of the stored
				// factory, which re-enumerates the captured group.
				return new Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>[]
					{
						ItIsIncompatibleWith<AddHyperVServerAgentAutoDeployJob>(WhereJobsWorkWithSameSharedVirtualDisks)
					}.Select(CreateRuleFor<RemoveSharedVirtualDisksJob>);
			}
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals", Justification = "It is not a problem, it is solution.")]
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is not a problem, it is solution.")]
		public override void Initialize()
		{
			// Inside a group, the stored factory turns each rule into an inspector for the pending
			// job and chains them with ??. With rules A, B and C it gives j => (A(j) ?? B(j)) ??
			// C(j), so the first rule in listed order that reports a conflict decides the result.
			base.Initialize();

			// Each property yields a group of rules for one job type, keyed by the first rule's
			// ForType. A job type that adds no conflicts of its own (an empty group) gets no entry;
			// two groups for the same type make ToDictionary throw, so Initialize fails then.
			_storage = new[]
						{
							this.BackgroundJob,
							this.BackupJob,
							this.ExportJob,
							this.RestoreJob,
							this.ReplicationJob,
							this.BootCdBuilderJob,
							this.DeleteRecoveryPointsJob,
							this.DownloadExchangeDllsJob,
							this.DeleteAgentJob,
							this.CheckAgentRecoveryPointsJob,
							this.RepositoryOptimizationJob,
							this.RepositoryReanimateJob,
							this.AddHyperVServerAgentAutoDeployJob,
							this.RemoveSharedVirtualDisksJob,
							this.ParentBackgroundJob,
							this.RecoveryPointAttachabilityJob,
							this.LocalMountRecoveryPointJob,
							this.NightlyAttachabilityJob,
							this.CreateRepositoryJob,
							this.MaintainRepositoryJob,
							this.CheckRepositoryIntegrityJob,
							this.CloudReplicationJob,
							this.RemoteReplicationJob,
							this.PushInstallJob,
							this.RollbackJob,
							this.RollupJob,
							this.IndexFileDeleteJob,
							this.NightlyDeferredDeleteJob,
							this.PersistDedupeCacheJob,
							this.O3EServiceUpgradeJob,
							this.O3EServerRestartJob,
							this.OracleLogTruncationJob,
							this.OracleRemountJob,
							this.EnableArchiveLogModeJob,
							this.ExchangeCheckJobBase,
							this.ChecksumCheckJob,
							this.MountabilityCheckJob,
							this.CollectServerLogsJob,
							this.AgentRepositoryMigrationJob,
							this.DeployCloudVirtualMachineJob,
							this.StorageProvisioningJob,
							this.RestoreProvisioningJob
						}
						.Where(rules => rules.Any())
						.ToDictionary(
								rules => rules.First().ForType,
								rules => (Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>)(
										job =>
										rules
												.Select(i => i.CreateInspectorFor(job))
												.Aggregate((acc, i) => j => acc(j) ?? i(j))));
		}

		/// <summary>
		/// Selects the jobs compatibility information.
		/// </summary>
		/// <param name="pendingJob">The pending job.</param>
		/// <param name="runningJob">The running job.</param>
		/// <returns>info about job incompatibility if any, <see langword="null" /> otherwise</returns>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "don't break background jobs flow")]
		public JobsCompatibilityInfo SelectJobsCompatibilityInfo(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Any exception here ends as a logged warning and a null result, so the pair is
			// treated as having no known incompatibility. This includes a pending job with no
			// rules anywhere in its class chain, or a condition that throws.
			try
			{
				// The inspector is rebuilt from the pending job on each call and then applied to
				// the running job.
				return SelectCompatibilityInfoInspectorFor(pendingJob)(runningJob);
			}
			catch (Exception ex)
			{
				Logger.WarnException(ex, "Failed to determine pending job '{0}' compatibility with '{1}'", pendingJob.Summary, runningJob.Summary);

				return null;
			}
		}

		/// <summary>
		/// Takes the rule groups of every type in the pending job's class chain, most derived
		/// first, and chains them with ??. For a class D deriving from B, both with groups, B's
		/// inspector runs only when D's returns null. If no type in the chain has a group,
		/// Aggregate without a seed throws InvalidOperationException, which the caller catches.
		/// </summary>
		private Func<IBackgroundJob, JobsCompatibilityInfo> SelectCompatibilityInfoInspectorFor(IBackgroundJob pendingJob)
		{
			return SelectTypeHierarchy(pendingJob.GetType())
					.Where(_storage.ContainsKey)
					.Select(type => _storage[type](pendingJob))
					.Aggregate((acc, i) => j => acc(j) ?? i(j));
		}

		/// <summary>
		/// Recursively lists the type and then its base classes, stopping before object. For C : B
		/// : object it yields C and then B. Interfaces are not part of this chain, so a group keyed
		/// by an interface type is never matched here.
		/// </summary>
		private IEnumerable<Type> SelectTypeHierarchy(Type startingType)
		{
			return startingType == typeof(object)
					? Enumerable.Empty<Type>()
					: new[]
						{
							new[] { startingType },
							SelectTypeHierarchy(startingType.BaseType)
						}
							.Aggregate((types, nextTypes) => types.Concat(nextTypes));
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "IVolumeImagesUser", Justification = "Only for developers")]
		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "JobsWorksWithIntersectedVolumeImages", Justification = "Only for developers")]
		private static IEnumerable<string> SelectVolumeImagesIds(IBackgroundJob job)
		{
			// Volume-image rules need both jobs to implement IVolumeImagesUser. Otherwise a
			// NotImplementedException naming the job type is thrown, which
			// SelectJobsCompatibilityInfo turns into a warning and a null result.
			var volumeImagesUser = job as IVolumeImagesUser;
			if (volumeImagesUser == null)
			{
				throw new NotImplementedException("Job of type '" + job.GetType().Name + "' does not implement 'IVolumeImagesUser', but used in 'JobsWorksWithIntersectedVolumeImages' compatibility rule.");
			}

			return volumeImagesUser.UsedVolumeImagesIds;
		}

		private static IEnumerable<Guid> SelectAgentsIds(IBackgroundJob job)
		{
			// A request without agent ids counts as having none, so agent intersections with such
			// a job are empty and report no conflict.
			return job.Request.AgentIds ?? Enumerable.Empty<Guid>();
		}

		/// <summary>
		/// Lazy iterator that maps agent ids to their repository ids. Ids absent from AllAgents are
		/// skipped, and an agent with no repository yields Guid.Empty. Several agents in one
		/// repository repeat its id, which the caller's Intersect removes.
		/// </summary>
		private IEnumerable<Guid> SelectAgentRepositoryIds(IEnumerable<Guid> agentIds)
		{
			foreach (Guid agentId in agentIds)
			{
				if (_agentsProvider.AllAgents.ContainsKey(agentId))
				{
					var repository = _agentsProvider.AllAgents[agentId].Repository;
					yield return repository != null ? repository.Id : Guid.Empty;
				}
			}
		}

		private Guid SelectHyperVServerId(IBackgroundJob job)
		{
			// With no agent ids, FirstOrDefault gives Guid.Empty as the id to look up.
			Guid agentId = job.Request.AgentIds.FirstOrDefault();
			IHyperVVirtualMachineAgent agent = _agentsProvider.HyperVVirtualMachineAgents.Values.FirstOrDefault(x => x.Id == agentId);
			if (agent != null)
			{
				return agent.ParentAgentId;
			}
			// When no Hyper-V virtual machine agent matches, a fresh random Guid is returned, so
			// two such results never compare equal.
			return Guid.NewGuid();
		}

		private IEnumerable<Guid> SelectRepositorysIds(IBackgroundJob job)
		{
			return _backgroundJobRepositoriesRetriever.GetRepositoriesInvolvedIn(job);
		}

		/// <summary>
		/// Applies only when both jobs are DeployCloudVirtualMachineJob with Azure deployment
		/// configurations; any other pair yields null. They conflict when the cloud service names
		/// are equal under ==, an ordinal, case-sensitive string match.
		/// </summary>
		private JobsCompatibilityInfo WhereJobWorkWithSameCloudService(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			var pending = pendingJob as DeployCloudVirtualMachineJob;
			var running = runningJob as DeployCloudVirtualMachineJob;

			if (pending == null || running == null)
			{
				return null;
			}

			var pendingConfiguration = pending.Request.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
			var runningConfiguration = running.Request.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;

			if (pendingConfiguration != null && runningConfiguration != null)
			{
				if (pendingConfiguration.CloudServiceName == runningConfiguration.CloudServiceName)
				{
					// The message names the pending virtual machine, the localized Azure cloud
					// name and the busy service.
					return new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameCloudService,
						CompatibilityErrorLocalizedMessage = SafeFormatter.Format(
								BackgroundJobsLocalization.Culture,
								CoreCloudLocalization.AzureCanNotStartDeployInBusyCloudService,
								pendingConfiguration.VirtualMachineName,
								CloudType.Azure.ToLocalizedString(),
								runningConfiguration.CloudServiceName)
					};
				}
			}

			return null;
		}

		/// <summary>
		/// Same gating as the cloud-service check, but compares the full target disk locations of
		/// the two configurations with ==.
		/// </summary>
		private JobsCompatibilityInfo WhereJobWorkWithSameTargetContainer(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			var pending = pendingJob as DeployCloudVirtualMachineJob;
			var running = runningJob as DeployCloudVirtualMachineJob;

			if (pending == null || running == null)
			{
				return null;
			}

			var pendingConfiguration = pending.Request.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
			var runningConfiguration = running.Request.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;

			if (pendingConfiguration != null && runningConfiguration != null)
			{
				var runningLocation = runningConfiguration.GetFullTargetVirtualMachineDisksLocation();
				var pendingLocation = pendingConfiguration.GetFullTargetVirtualMachineDisksLocation();
				if (pendingLocation == runningLocation)
				{
					// The message cites the running job's location, which equals the pending one
					// here.
					return new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameAzureTargetContainer,
						CompatibilityErrorLocalizedMessage = SafeFormatter.Format(
								BackgroundJobsLocalization.Culture,
								CoreCloudLocalization.DeployCloudVirtualMachineJobCannotStartToExistedTargetContainer,
								pendingConfiguration.VirtualMachineName,
								CloudType.Azure.ToLocalizedString(),
								runningLocation)
					};
				}
			}

			return null;
		}

		/// <summary>
		/// Needs both an ExportJob and a DeployCloudVirtualMachineJob from Find; when either is
		/// null, no conflict is reported.
		/// </summary>
		private JobsCompatibilityInfo WhereExportJobAndDeployCloudVirtualMachineJobWorkWithTheSameVirtualMachine(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			ExportJob exportJob = Find<ExportJob>(pendingJob, runningJob);
			DeployCloudVirtualMachineJob deployVirtualMachineJob = Find<DeployCloudVirtualMachineJob>(pendingJob, runningJob);

			if (exportJob == null ||
				deployVirtualMachineJob == null)
			{
				return null;
			}

			var configuration = deployVirtualMachineJob.Request.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
			var location = exportJob.Request.Location as WindowsAzureVirtualMachineLocation;

			if (configuration != null && location != null)
			{
				// Equals is called on the configuration's full source disk location, so that value
				// must not be null. It is compared with the Azure export location's DisksLocation.
				var sameVirtualMachines = configuration.GetFullSourceVirtualMachineDisksLocation().Equals(location.DisksLocation);
				if (sameVirtualMachines)
				{
					return new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithTheSameVirtualMachine,
						CompatibilityErrorLocalizedMessage = SafeFormatter.Format(
								BackgroundJobsLocalization.Culture,
								BackgroundJobsLocalization.DeployCloudVirtualMachineJobCannotStartDueToExportJob,
								configuration.VirtualMachineName,
								CloudType.Azure.ToLocalizedString())
					};
				}
			}

			return null;
		}

		/// <summary>
		/// Applies only when both jobs are exports to a VirtualBox remote Linux location.
		/// </summary>
		private JobsCompatibilityInfo WhereJobsWorkWithSameTargetLocationForVirtualBox(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			ExportJob pendingExportJob = pendingJob as ExportJob;
			ExportJob runningExportJob = runningJob as ExportJob;

			if (pendingExportJob == null ||
				runningExportJob == null)
			{
				return null;
			}

			var pendingLocation = pendingExportJob.Request.Location as VirtualBoxRemoteLinuxVirtualMachineLocation;
			var runningLocation = runningExportJob.Request.Location as VirtualBoxRemoteLinuxVirtualMachineLocation;

			if (pendingLocation != null &&
				runningLocation != null)
			{
				// Hosts are compared ordinally, ignoring case, so "HostA" and "hosta" conflict.
				// The pending location's Host must not be null.
				if (pendingLocation.Host.Equals(runningLocation.Host, StringComparison.OrdinalIgnoreCase))
				{
					return new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameTargetLocationForVirtualBox,
						CompatibilityErrorLocalizedMessage = SafeFormatter.Format(
								BackgroundJobsLocalization.Culture,
								BackgroundJobsLocalization.VirtualBoxExportToRemoteLinuxBlocked,
								pendingLocation.Name)
					};
				}
			}

			return null;
		}

		private JobsCompatibilityInfo WhereJobsWorkWithIntersectedVolumeImages(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Both jobs must implement IVolumeImagesUser, or SelectVolumeImagesIds throws. Any
			// shared volume image id, even one, makes a conflict; Any stops at the first match.
			var intersectedVolumeImages = SelectVolumeImagesIds(pendingJob).Intersect(SelectVolumeImagesIds(runningJob));

			return !intersectedVolumeImages.Any()
					? null
					: new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithIntersectedVolumeImages,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithIntersectedVolumeImagesConcurrently
					};
		}

		private JobsCompatibilityInfo WhereJobsWorkWithSameRepository(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Conflicts when the retriever reports at least one repository involved in both jobs.
			var intersectedRepositoryIds = SelectRepositorysIds(pendingJob).Intersect(SelectRepositorysIds(runningJob));

			return !intersectedRepositoryIds.Any()
					? null
					: new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameRepository,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameRepositoryConcurrently
					};
		}

		private JobsCompatibilityInfo WhereJobsWorkForbiddenWithSameRepository(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Same overlap test as WhereJobsWorkWithSameRepository; only the rule kind,
			// ForbiddenWithSameRepository, and the message differ.
			var intersectedRepositoryIds = SelectRepositorysIds(pendingJob).Intersect(SelectRepositorysIds(runningJob));

			return !intersectedRepositoryIds.Any()
					? null
					: new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.ForbiddenWithSameRepository,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsWorkForbiddenWithSameRepositoryConcurrently
					};
		}

		private JobsCompatibilityInfo WhereJobsWorkWithSameAgent(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Conflicts when the two requests share an agent id; jobs without agent ids never
			// conflict here.
			var intersectedAgentIds = SelectAgentsIds(pendingJob).Intersect(SelectAgentsIds(runningJob));

			return !intersectedAgentIds.Any()
					? null
					: new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWorkWithSameAgent,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently
					};
		}

		private JobsCompatibilityInfo WhereJobsWorkWithSameRepositoryAgent(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// Asymmetric check. The pending job's agents are mapped to the repositories that hold
			// them and compared with the repositories the running job involves. For example, if
			// pending agent X is stored in repository R and the running job touches R, a conflict
			// is reported under the same-agent rule and message.
			var intersectedAgentRepositoryIds = SelectAgentRepositoryIds(SelectAgentsIds(pendingJob)).Intersect(SelectRepositorysIds(runningJob));

			return !intersectedAgentRepositoryIds.Any()
					? null
					: new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWorkWithSameAgent,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently
					};
		}

		private JobsCompatibilityInfo WhereJobsWorkWithSameAgentAndOldReplicationMode(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			// One of the two requests must be a RemoteReplicationJobRequest. If the pending
			// request is not, the running request is cast directly, and the InvalidCastException
			// it throws otherwise is caught by SelectJobsCompatibilityInfo.
			var replicationJobRequest = pendingJob.Request is RemoteReplicationJobRequest ?
				(RemoteReplicationJobRequest)pendingJob.Request :
				(RemoteReplicationJobRequest)runningJob.Request;

			var intersectedAgentIds = SelectAgentsIds(pendingJob).Intersect(SelectAgentsIds(runningJob));

			// All three must hold for a conflict: a shared agent, the Old replication mode, and a
			// Safekeeping or ParentSafekeeping child job. Because && short-circuits, the mode and
			// child jobs are read only when the agents overlap.
			return intersectedAgentIds.Any() &&
				replicationJobRequest.ReplicationMode == ReplicationMode.Old &&
				replicationJobRequest.BackgroundJobInfo.ChildJobsInfo.Any(x => x.JobType == BackgroundJobType.Safekeeping || x.JobType == BackgroundJobType.ParentSafekeeping)
					? new JobsCompatibilityInfo
					{
						JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameAgentAndOldReplicationMode,
						CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently
					}
					: null;
		}

		private JobsCompatibilityInfo WhereJobsWorkWithSameAgentOrTargetAgentIsTheSame(IBackgroundJob pendingJob, IBackgroundJob runningJob)
		{
			var intersectedAgentIds = SelectAgentsIds(pendingJob).Intersect(SelectAgentsIds(runningJob));

			var jobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameAgentOrTargetAgentIsTheSame;
			var compatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently;
			// The first way to conflict is any shared agent id.
			if (intersectedAgentIds.Any())
			{
				return new JobsCompatibilityInfo
				{
					JobIncompatibleRule = jobIncompatibleRule,
					CompatibilityErrorLocalizedMessage = compatibilityErrorLocalizedMessage
				};
			}

			// The second way applies only to a pending rollback. For example, a rollback of agent
			// A that targets agent T conflicts with a running job on T, even though the two share
			// no agent.
			RollbackJobRequest rollbackJobRequest = pendingJob.Request as RollbackJobRequest;
			if (rollbackJobRequest != null)
			{
				var isTargetAgent = SelectAgentsIds(runningJob).Contains(rollbackJobRequest.Target.AgentId);
				if (isTargetAgent)
				{
					return new JobsCompatibilityInfo
					{
						JobIncompatibleRule = jobIncompatibleRule,
						CompatibilityErrorLocalizedMessage = compatibilityErrorLocalizedMessage
					};
				}
			}
			// Reached when there is no shared agent and the pending job is not a rollback
			// targeting one of the running job's agents.
			return null;
		}
	}
}
