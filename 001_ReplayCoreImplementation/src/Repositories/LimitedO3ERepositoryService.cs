/*
 * Puts appliance limitation checks in front of creating a repository, starting a create-repository
 * job, and opening an existing repository, and otherwise hands each call to the base service
 * unchanged. All three entry points pass their server configuration to one shared check before
 * calling base. When the repository limits are disabled, the check returns at once. Otherwise it
 * counts the existing protection repositories, tests that count plus one against the allowed
 * number, and then rejects a non-local host unless remote repositories are allowed. A failed check
 * logs a warning and throws ApplianceRestrictionException, so base is never reached.
 */
using System;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.Limitation;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories
{
	[RestoreAfter(typeof(ILicenseService))]
	public class LimitedO3ERepositoryService : O3ERepositoryService
	{
		/// <summary>
		/// Source of the current version limitation; its values are read again on each check rather
		/// than cached.
		/// </summary>
		private readonly IVersionLimitationManager _versionLimitationManager;
		/// <summary>
		/// Decides whether a server host name refers to the local machine.
		/// </summary>
		private readonly INetworkHelper _networkHelper;
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public LimitedO3ERepositoryService(
			IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
			IConfigurationService configurationService,
			IRepositoriesStorage repositoriesStorage,
			IO3ERepositoryFactory repositoryFactory,
			IBackgroundJobService backgroundJobService,
			IEventGenerator eventGenerator,
			IO3ESessionFactory sessionFactory,
			IO3EMetadataCachingServiceFactory metadataCachingServiceFactory,
			IServicesConfigurationBackupContainerFactory configurationBackupContainerFactory,
			IAgentsServiceEventsProvider agentsServiceEventsProvider,
			IAgentsProvider agentsProvider,
			ICoreMetadataService coreMetadataService,
			ILicenseService licenseService,
			IRecoveryPointsProvider recoveryPointsProvider,
			ICoreSettingsService coreSettingService,
			IBackgroundJobEventGenerator backgroundJobEventGenerator,
			IO3EServerService serverService,
			IVersionLimitationManager versionLimitationManager,
			INetworkHelper networkHelper,
			bool isEncryptionEnabled = false) : base(repositoriesMaintenanceManager, configurationService, repositoriesStorage, repositoryFactory, backgroundJobService, eventGenerator, sessionFactory, metadataCachingServiceFactory, configurationBackupContainerFactory, agentsServiceEventsProvider, agentsProvider, coreMetadataService, licenseService, recoveryPointsProvider, coreSettingService, backgroundJobEventGenerator, serverService, isEncryptionEnabled)
		{
			_versionLimitationManager = versionLimitationManager;
			_networkHelper = networkHelper;
		}

		/// <summary>
		/// The check runs before base.CreateRepository, so a rejected request leaves no repository
		/// behind.
		/// </summary>
		public override IO3ERepository CreateRepository(O3ERepositoryConfiguration configuration, O3EServerConfiguration serverConfiguration)
		{
			PerfromLimitationChecks(serverConfiguration);

			return base.CreateRepository(configuration, serverConfiguration);
		}

		/// <summary>
		/// Validates the nested ServerConfiguration before the background job is started.
		/// </summary>
		public override ICreateRepositoryJob StartCreateO3ERepositoryJob(O3ERepositoryOverallConfiguration configuration)
		{
			PerfromLimitationChecks(configuration.ServerConfiguration);

			return base.StartCreateO3ERepositoryJob(configuration);
		}

		/// <summary>
		/// Opening an existing repository is counted as one more repository, the same as creating
		/// one.
		/// </summary>
		public override Guid OpenExistingRepository(Guid coreIdToReplace, Guid repositoryId, O3ERepositorySpecification configuration, O3ESecurityConfiguration securityConfiguration, O3EServerConfiguration serverConfiguration, bool forciblyTakeOwnership)
		{
			PerfromLimitationChecks(serverConfiguration);

			return base.OpenExistingRepository(coreIdToReplace, repositoryId, configuration, securityConfiguration, serverConfiguration, forciblyTakeOwnership);
		}

		/// <summary>
		/// Both checks below run only while limitations are enabled; the count check runs first,
		/// and either one aborts the caller by throwing.
		/// </summary>
		private void PerfromLimitationChecks(O3EServerConfiguration serverConfiguration)
		{
			var limitations = _versionLimitationManager.VersionLimitation.RepositoriesLimitations;

			if (limitations.IsEnabled() == false)
			{
				return;
			}

			// Takes the current count from the storage viewed as IRepositoriesProvider; the
			// request is not counted yet.
			var numberOfRepositories = ((IRepositoriesProvider)RepositoriesStorage).AllProtectionRepositories.Count;
			// Passes the total after adding this one. With a limit of 3: 2 existing gives 3, which
			// passes; 3 existing gives 4, which throws.
			ThrowIfNumberOfReposExceeded(numberOfRepositories + 1);

			ThrowIfRemoteO3ERepositoriesDisallowed(serverConfiguration.HostName);
		}

		/// <summary>
		/// The argument is the prospective total, so reaching the limit exactly is allowed and only
		/// exceeding it is refused.
		/// </summary>
		private void ThrowIfNumberOfReposExceeded(int repositoriesCount)
		{
			if (repositoriesCount <= _versionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories)
			{
				return;
			}

			// Builds the localized message from the product alias and the allowed number.
			string message = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.NumberOfReposIsLimitedForThisAppliance, _versionLimitationManager.VersionLimitation.ProductAlias, _versionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories);
			_logger.Warn("Identified an attempt to create a new repository when the limit is reached for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias);
			throw new ApplianceRestrictionException(message);
		}

		private void ThrowIfRemoteO3ERepositoriesDisallowed(string hostName)
		{
			// A local host always passes, whatever the remote flag says; a remote host passes only
			// when IsRemoteO3ERepositoryAllowed is true.
			if (_networkHelper.IsLocalHost(hostName) || _versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsRemoteO3ERepositoryAllowed)
			{
				return;
			}

			// Builds the localized message from the product alias only.
			string message = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RemoteO3ERepositoryIsDisallowed, _versionLimitationManager.VersionLimitation.ProductAlias);
			_logger.Warn("Identified an attempt to create a remote R3 repository when it is disallowed for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias);
			throw new ApplianceRestrictionException(message);
		}
	}
}
