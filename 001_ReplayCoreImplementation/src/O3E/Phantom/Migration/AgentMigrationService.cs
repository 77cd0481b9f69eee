/*
 * Configures and drives the migration of agents' recovery points from a Primary repository to an
 * O3E_S3 repository. Each agent's settings live as a progress record in the migration register.
 * ConfigureAgentMigration checks and writes that record, then either queues a background job at
 * once or leaves the record for the nightly job. The nightly job descriptor registered in
 * Initialize selects agents from those records, starts or resumes their jobs, and reads or writes
 * settings either per agent or for the whole service. At startup, records still in progress are
 * resumed once repository maintenance ends, and configuration changes reach only paused or
 * unstarted jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using WCFClientBase;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
		Justification = "That is a compliment")]
	[DependsOnService(typeof(IRecoveryPointsService))]
	public class AgentMigrationService : ConfigurableService<MigrationConfiguration>, IAgentMigrationService
	{
		public const string ServiceConfigurationName = "RepositoryMigrationService";
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
		private readonly IAgentsRecoveryPointsProvider _agentRecoveryPointsProvider;
		/// <summary>
		/// Per-agent migration progress records, shared by configuration, nightly selection, the
		/// settings getter and setter, and restart recovery.
		/// </summary>
		private readonly IAgentMigrationRegisterInternal _agentMigrationRegister;
		private readonly IBackgroundJobsProvider _backgroundJobsProvider;
		private readonly IBackgroundJobService _backgroundJobService;
		private readonly IRepositoriesProvider _repositoriesProvider;
		private readonly INightlyJobsService _nightlyJobsService;
		private readonly IEventGenerator _eventGenerator;

		public AgentMigrationService(
			IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
			IAgentsRecoveryPointsProvider agentRecoveryPointsProvider,
			IAgentMigrationRegisterInternal agentMigrationRegister,
			IBackgroundJobsProvider backgroundJobsProvider,
			IConfigurationService configurationService,
			IBackgroundJobService backgroundJobService,
			IRepositoriesProvider repositoriesProvider,
			INightlyJobsService nightlyJobsService,
			IEventGenerator eventGenerator
			) : base(configurationService, ServiceConfigurationName, true)
		{
			_repositoriesMaintenanceManager = repositoriesMaintenanceManager;
			_agentRecoveryPointsProvider = agentRecoveryPointsProvider;
			_backgroundJobsProvider = backgroundJobsProvider;
			_agentMigrationRegister = agentMigrationRegister;
			_backgroundJobService = backgroundJobService;
			_repositoriesProvider = repositoriesProvider;
			_nightlyJobsService = nightlyJobsService;
			_eventGenerator = eventGenerator;
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok!")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "We need to catch them all")]
		public ConfigureAgentMigrationResponse ConfigureAgentMigration(GuidCollection agentIds,
			Guid targetRepositoryId, DateTime lastRecoveryPointDate, bool asNightlyJob)
		{
			// Collects only the IDs of jobs queued right away. Agents set up as nightly jobs, or
			// agents that fail a check, add nothing.
			var configureAgentMigrationResponse = new GuidCollection();
			foreach (var agentId in agentIds)
			{
				// Fetched outside the try block, so a failure here ends the whole call instead of
				// raising the per-agent event below. The catch also uses this info for the agent
				// name.
				AgentRecoveryPointsInfo agentRecoveryPointsInfo = _agentRecoveryPointsProvider.GetAgentRecoveryPointsInfo(agentId, false);
				try
				{
					var agentMigrationProgress = _agentMigrationRegister.ReadAgentMigrationProgress(agentId);
					// An existing record in Completed state blocks a new configuration.
					// WriteAgentMigrationProgress stores new records as Completed, so a second
					// call for an already configured agent is rejected here until its record is
					// deleted.
					if (agentMigrationProgress.Status == MigrationStatus.Completed)
					{
						var message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.MigrationConfigurationExist, agentMigrationProgress.AgentDisplayName);
						throw new InvalidArgumentException(message);
					}

					if (agentMigrationProgress.IsMigrationInProgress())
					{
						throw new InvalidArgumentException(SafeFormatter.Format(O3ELocalization.Culture,
							O3ELocalization.MigrationIsInProgress,
							agentMigrationProgress.AgentDisplayName));
					}

					_logger.Debug(
						"Start to configure new agent migration job:\n Agent id: '{0}';\n Target repository id: '{1}';\n Last recovery point date: '{2}';\n As nightly job: '{3}'",
						agentId, targetRepositoryId, lastRecoveryPointDate, asNightlyJob);
					// The agent's current repository must be Primary and the target must be
					// O3E_S3. Either mismatch throws before any record is written.
					CheckRepositoryType(_agentRecoveryPointsProvider.GetAgentRepository(agentId).Id,
						RepositoryType.Primary);
					CheckRepositoryType(targetRepositoryId, RepositoryType.O3E_S3);
					CheckSelectedRecoveryPointsRange(agentRecoveryPointsInfo, lastRecoveryPointDate);
					WriteAgentMigrationProgress(agentRecoveryPointsInfo, targetRepositoryId, lastRecoveryPointDate, asNightlyJob);
					// Nightly configurations stop here. The record with IsNightlyJobEnabled set is
					// what SelectAgentsForAgentMigrationJob later picks up.
					if (!asNightlyJob)
					{
						var agentMigrationJobRequest = new AgentMigrationJobRequest { AgentIds = { agentId }, MigrationConfiguration = CurrentConfiguration };
						var backgroundJob = _backgroundJobService.PushJobToStart(agentMigrationJobRequest);
						Guid agentIdLocal = agentId;
						// If the queued job is cancelled, the record written above is removed so
						// the agent can be configured again.
						backgroundJob.QueuedJobIsCanceled += (obj, args) =>
						{
							_agentMigrationRegister.DeleteAgentMigrationProgress(agentIdLocal);
						};
						configureAgentMigrationResponse.Add(agentMigrationJobRequest.JobId);
					}

				}
				catch (Exception ex)
				{
					// A failure for one agent becomes a could-not-start event and the loop moves
					// on to the next agent, so the caller sees no exception from this block.
					_eventGenerator.GenerateEvent<MachineMigrationCouldNotStartEvent, MachineMigrationDetailsInfo>(
						new MachineMigrationDetailsInfo
						{
							AgentName = agentRecoveryPointsInfo.AgentDisplayName,
							ErrorDetails = new ServerError(ex)
						});
				}
			}
			return new ConfigureAgentMigrationResponse { JobsIdList = configureAgentMigrationResponse };
		}

		public void ContinueAgentMigration(Guid jobId)
		{
			// Only jobs still in the active list can be continued. A finished or unknown ID just
			// logs a warning.
			var job = _backgroundJobsProvider.ActiveJobs.FirstOrDefault(j => j.Id == jobId);
			if (job != null)
			{
				// The cast throws if the ID belongs to an active job of another kind. The started
				// event is raised whenever the job is found.
				var agentMigrationJob = (IAgentMigrationJob)job;
				agentMigrationJob.TryContinueByUser();
				var agentDisplayName = _agentMigrationRegister.ReadAgentMigrationProgress(agentMigrationJob.AgentId).AgentDisplayName;
				_eventGenerator.GenerateEvent<MachineMigrationStartedEvent, MachineMigrationDetailsInfo>(
					new MachineMigrationDetailsInfo(agentDisplayName));
			}
			else
			{
				_logger.Warn("Job with id '{0}' has not been found in active jobs", jobId);
			}
		}

		public override void Initialize()
		{
			_logger.Debug("Initializing agent migration service");
			base.Initialize();
			// Restart recovery runs in the background with its exceptions ignored, so Initialize
			// does not wait for repository maintenance.
			Task.Factory.StartNew(CheckAgentsForUnfinishedMigrationJob).IgnoreExceptions();

			// Runs at first priority among nightly jobs and depends on the recovery points cleanup
			// job.
			_nightlyJobsService.RegisterNightlyJob(new NightlyJobDescriptor(
				StartAgentMigrationAsNightlyJob,
				SelectAgentsForAgentMigrationJob,
				AgentMigrationNightlyJobSettingsGetter,
				AgentMigrationNightlyJobSettingsSetter,
				NightlyJobPriority.First,
				dependsOnJobs: new[] { NightlyJobId.AgentRecoveryPointsCleanup },
				longLastingJob: true,
				isJobsDependenceAlreadyResolved: true
			));
		}

		protected override void ApplyConfiguration(MigrationConfiguration oldConfiguration,
			MigrationConfiguration newConfiguration)
		{
			// Only paused or not-yet-started jobs get the new configuration. Jobs already running
			// keep the one they were queued with.
			var inappropriateJobs = 
				_backgroundJobsProvider.GetActiveJobs<IAgentMigrationJob>()
				.Where(job => job.IsPaused || !job.HasStarted);

			foreach (var job in inappropriateJobs)
			{
				job.UpdateJobRequest(new AgentMigrationJobRequest
				{
					MigrationConfiguration = newConfiguration
				});
			}
		}

		private static void CheckSelectedRecoveryPointsRange(AgentRecoveryPointsInfo agentRecoveryPointsInfo, DateTime lastRecoveryPointDate)
		{
			// With no recovery points the check is skipped. Otherwise the boundary must not be
			// later than the newest point. For example, if the newest point is a day older than
			// lastRecoveryPointDate, nothing falls in range and this throws.
			if (agentRecoveryPointsInfo.RecoveryPointCount != 0)
			{
				if (agentRecoveryPointsInfo.NewestDateTimestamp < lastRecoveryPointDate)
				{
					throw new InvalidArgumentException(O3ELocalization.NoRecoveryPointsInRange);
				}
			}

		}

		private void AgentMigrationNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
		{
			// Guid.Empty addresses the service-wide settings. Any other ID addresses that agent's
			// record.
			if (agentId != Guid.Empty)
			{
				var migrationSettings = _agentMigrationRegister.ReadAgentMigrationProgress(agentId);
				if (migrationSettings != null)
				{
					// Enabling changes nothing here. Disabling deletes a Completed record. A
					// record in any other state is kept, and an event reports that the settings
					// were ignored.
					if(settings.IsNightlyJobEnabled)
					{
						return;
					}

					if (migrationSettings.Status == MigrationStatus.Completed)
					{
						_agentMigrationRegister.DeleteAgentMigrationProgress(agentId);
					}
					else
					{
						_eventGenerator.GenerateEvent<MachineMigrationSettingsIgnoredEvent, MachineMigrationDetailsInfo>(
							new MachineMigrationDetailsInfo
							{
								AgentName = migrationSettings.AgentDisplayName
							});
					}
				}
			}
			else
			{
				// settings is expected to be a MigrationConfiguration; the cast throws otherwise.
				WriteConfiguration((MigrationConfiguration)settings);
			}
		}

		private NightlySettings AgentMigrationNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
		{
			if (agentId != Guid.Empty)
			{
				// The result of the Try call is ignored, and the out value is returned as the
				// register set it.
				_agentMigrationRegister.TryReadAgentMigrationProgress(agentId, out var migrationSettings);
				return migrationSettings;
			}

			return ReadConfiguration();
		}

		private IEnumerable<Guid> SelectAgentsForAgentMigrationJob(NightlyJobId? nightlyJobId)
		{
			// Of the nightly-enabled records, those not Completed are taken directly. A Completed
			// record is kept only while the agent still sits in the record's origin repository. An
			// agent that moved to another repository, or whose repository is null, has its record
			// deleted and is skipped.
			var existMigrationInNightleSettings = _agentMigrationRegister.ReadAgentsMigrationProgresses().Values
				.Where(x => x.IsNightlyJobEnabled).ToList();
			
			var selectedAgents = existMigrationInNightleSettings
				.Where(x => x.Status != MigrationStatus.Completed).ToList();
			
			foreach (var invalidMigration in existMigrationInNightleSettings.Except(selectedAgents))
			{
				var agentRepo = _agentRecoveryPointsProvider.GetAgentRepository(invalidMigration.AgentId);
				if (agentRepo != null && agentRepo.Id == invalidMigration.OriginRepositoryId)
				{
					selectedAgents.Add(invalidMigration);
				}
				else
				{
					_agentMigrationRegister.DeleteAgentMigrationProgress(invalidMigration.AgentId);
					_logger.Info("Agent migration configuration has been deleted for agent: '{0}'",
						invalidMigration.AgentDisplayName);
				}
			}
			return selectedAgents.Select(x => x.AgentId);
		}

		private IEnumerable<Guid> StartAgentMigrationAsNightlyJob(CancellationToken cancellationToken,
			Guid nightlyJobTransactionId, ICollection<Guid> agentIds)
		{
			// Active jobs are keyed by their first agent ID, so at most one active job per agent
			// is expected; ToDictionary throws on a duplicate key.
			var activeMigrationJobs = _backgroundJobsProvider.GetActiveJobs<IAgentMigrationJob>();
			var continuedNightlyJobs =
				activeMigrationJobs
				.ToDictionary(migrationJob => migrationJob.Request.AgentIds.First());

			foreach (var agentId in agentIds)
			{
				// An agent that already has an active job is resumed rather than queued twice.
				// Other agents get a new job tied to this nightly transaction.
				if (continuedNightlyJobs.ContainsKey(agentId))
				{
					var job = continuedNightlyJobs[agentId];
					job.TryContinueAsNightlyScheduled();
				}
				else
				{
					_logger.Debug("Start agent migration with id: '{0}' as nightly job", agentId);
					_backgroundJobService.PushJobToStart(new AgentMigrationJobRequest
					{
						AgentIds = { agentId },
						MigrationConfiguration = CurrentConfiguration,
						NightlyJobTransactionId = nightlyJobTransactionId
					});
				}
			}
			// No IDs are returned, whatever was started or resumed.
			return Enumerable.Empty<Guid>();
		}

		private void CheckRepositoryType(Guid repositoryId, RepositoryType requiredRepositoryType)
		{
			// Looks the repository up by ID among all repositories. The error names the repository
			// and the required type, formatted with the invariant culture.
			var originRepository = _repositoriesProvider.AllRepositories[repositoryId];
			if (originRepository.RepositoryType != requiredRepositoryType)
			{
				var errorMessage = string.Format(CultureInfo.InvariantCulture,
					O3ELocalization.MigrationRepositoryTypeMismatch, originRepository.Name,
					requiredRepositoryType);
				throw new InvalidOperationException(errorMessage);
			}
		}

		private void WriteAgentMigrationProgress(AgentRecoveryPointsInfo agentRecoveryPointsInfo,
			Guid targetRepository, DateTime boundaryDate, bool asNightlyJob)
		{
			// The origin is the repository the agent is in now. Nightly selection later compares
			// it against the agent's current repository.
			var originRepositoryId = agentRecoveryPointsInfo.RepositorySummaryInfo.Id;
			var migrationInfo = new AgentMigrationProgressInfo
			{
				AgentId = agentRecoveryPointsInfo.AgentId,
				AgentDisplayName = agentRecoveryPointsInfo.AgentDisplayName,
				BoundaryRecoveryPointDate = boundaryDate,
				TargetRepositoryId = targetRepository,
				IsNightlyJobEnabled = asNightlyJob,
				OriginRepositoryId = originRepositoryId,
				Status = MigrationStatus.Completed
			};
			_logger.Debug(
				"Writing agent configuration to the registry: \n Boundary recovery point date: '{0}';\n Target repository id : '{1}';\n Is nightly job enabled : '{2}';\n Origin repository id: '{3}'",
				boundaryDate, targetRepository, asNightlyJob, originRepositoryId);
			_agentMigrationRegister.WriteAgentMigrationProgress(agentRecoveryPointsInfo.AgentId, migrationInfo);
		}

		private void CheckAgentsForUnfinishedMigrationJob()
		{
			// Records are checked in parallel. Each one still in progress waits until maintenance
			// on both its origin and target repositories has finished before a recovery job is
			// queued.
			Parallel.ForEach(
				_agentMigrationRegister.ReadAgentsMigrationProgresses().Values,
				agentInfo =>
				{
					_logger.Debug("Checking agents for unfinished migration job");
					if (agentInfo.IsMigrationInProgress())
					{
						_logger.Debug("Find agent with unfinished migration, agent name: '{0}'", agentInfo.AgentDisplayName);
						_repositoriesMaintenanceManager.WaitRepositoryMaintenanceFinished(agentInfo.OriginRepositoryId);
						_repositoriesMaintenanceManager.WaitRepositoryMaintenanceFinished(agentInfo.TargetRepositoryId);
						// RecoverAfterCoreStop is set on this request. Nightly-enabled records get
						// a fresh transaction ID and all others get Guid.Empty.
						var agentMigrationJobRequest = new AgentMigrationJobRequest
						{
							AgentIds = { agentInfo.AgentId },
							MigrationConfiguration = CurrentConfiguration,
							RecoverAfterCoreStop = true,
							NightlyJobTransactionId = agentInfo.IsNightlyJobEnabled ? Guid.NewGuid() : Guid.Empty
						};
						_backgroundJobService.PushJobToStart(agentMigrationJobRequest);
					}
				});
		}
	}
}
