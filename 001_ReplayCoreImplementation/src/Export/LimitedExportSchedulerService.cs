/*
 * Export scheduler that enforces virtual standby limits on top of ExportSchedulerService. On
 * restore, it counts the backed-up configuration entries and checks them against the limit before
 * delegating to the base restore. When the version limitations change, it permanently pauses the
 * newest active export configurations beyond the allowed count and saves each one through the base
 * class's per-agent setter. The constructor subscribes to the limitation-change event, which is
 * what triggers the pausing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Export;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Logging;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Configuration is backed up under the base ExportSchedulerService name, and its restore is
    /// declared to run after ILicenseService.
    /// </summary>
    [BackupConfigurationName(typeof(ExportSchedulerService))]
    [RestoreAfter(typeof(ILicenseService))]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "To do after list of agents and recovery points will not be in services")]
    public sealed class LimitedExportSchedulerService : ExportSchedulerService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IExportLimitationChecker _exportLimitationChecker;

        public LimitedExportSchedulerService(
            IRecoveryPointsProvider recoveryPointsService,
            IExportQueueService exportQueueService,
            IAgentsProvider agentsProvider,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory,
            IEventGenerator eventGenerator,
            IWhiteLabelingService whiteLabelingService,
            ILocalMountService localMountService,
            IExportValidationHelper exportValidationHelper,
            IVersionLimitationManager versionLimitationManager,
            IAgentsRecoveryPointsProvider agentRecoveryPointsProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IExportLimitationChecker exportLimitationChecker,
            IAgentNameSelector agentNameSelector,
            IVirtualStandbyTargetFactory virtualStandbyTargetFactory, 
            IExportConfigurationService exportConfigurationService,
            IManagementCertificatesStorageService managementCertificatesStorageService)
            : base(
                recoveryPointsService,
                exportQueueService,
                agentsProvider,
                freeSpaceRetrieverFactory,
                eventGenerator,
                whiteLabelingService,
                localMountService,
                exportValidationHelper,
                agentRecoveryPointsProvider,
                agentsServiceEventsProvider,
                agentNameSelector,
                virtualStandbyTargetFactory,
                exportConfigurationService,
                managementCertificatesStorageService)
        {
            _versionLimitationManager = versionLimitationManager;
            _exportLimitationChecker = exportLimitationChecker;

            // Because the handler is attached here, it only sees limitation changes raised after
            // this instance is constructed.
            versionLimitationManager.VersionLimitationsChanged += OnVersionLimitationsChanged;
        }

        public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // When virtual standby limits are not enabled, the count check is skipped and the
            // restore goes straight to the base class.
            if (_versionLimitationManager.VersionLimitation.VirtualStandbyLimitations.IsEnabled())
            {
                // Each data entry in the container counts as one export configuration toward the
                // limit.
                var numberOfConfigurations = servicesConfigurationBackupContainer.GetDataEntries().Count();
                try
                {
                    _exportLimitationChecker.ThrowIfNumberOfExportsNotAllowed(numberOfConfigurations);
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, "Identified an attempt to restore export scheduler service configuration that is invalid for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias);
                    // Rethrowing means base.RestoreConfiguration is not reached, so an over-limit
                    // backup is not restored at all.
                    throw;
                }
            }

            base.RestoreConfiguration(servicesConfigurationBackupContainer);
        }

        private void OnVersionLimitationsChanged(object sender, VersionLimitations limitations)
        {
            // Only configurations that are allowed and not already paused permanently are counted,
            // so earlier paused ones neither use up the limit nor get paused again. Ordering by
            // creation date ascending puts the oldest first, so those are the ones kept.
            if (limitations.VirtualStandbyLimitations.IsEnabled())
            {
                // Pause exports' configurations above the maximum number of agents, with newest timestamps.
                // NOTE: Only enabled-status configurations are taken here.
                var orderedExportConfigurations = GetAllAgentsExportConfiguration(null)
                    .Where(c => c.IsAllowed && !c.IsPausedPermanently())
                    .OrderBy(c => c.CreatedDate())
                    .ToArray();

                // The loop starts at the limit and pauses everything after it. For example, with a
                // limit of 2 and five active configurations, indices 2, 3 and 4 (the three newest)
                // are paused. With a limit of 0, all of them are paused, and if the limit is at
                // least the count, nothing is paused.
                for (var skip = limitations.VirtualStandbyLimitations.MaxAllowedNumberOfAgents;
                    skip < orderedExportConfigurations.Length;
                    skip++)
                {
                    // The flag is set on the in-memory object before it is saved, so a failed save
                    // below still leaves this object marked as paused.
                    orderedExportConfigurations[skip].SetPausedPermanently(true);

                    try
                    {
                        // If saving throws ExportException, the event and debug log below are
                        // skipped for that agent, the error is logged, and the loop moves on to
                        // the next configuration.
                        SetAgentExportConfiguration(orderedExportConfigurations[skip].AgentId, orderedExportConfigurations[skip]);

                        _versionLimitationManager.EventGenerator.GenerateEvent<AgentExportConfigurationLimitedEvent, ExportEventDetailsInfo>(
                            new ExportEventDetailsInfo(orderedExportConfigurations[skip].AgentId));

                        _logger.Debug(
                            "Virtual standby for Agent {0}:{1} was paused due to license constraints applied to this {2}.",
                            orderedExportConfigurations[skip].AgentDisplayName,
                            orderedExportConfigurations[skip].AgentId,
                            _versionLimitationManager.VersionLimitation.ProductAlias);
                    }
                    catch (ExportException ex)
                    {
                        _logger.ErrorException(ex, "Unable to set an agent export configuration on the limitation changed");
                    }
                }
            }
        }
    }
}
