/*
 * Keeps the virtual standby export configurations of agents and turns each new recovery point into
 * a queued export. Initialize subscribes to the recovery-point-added and agent-deleted events, and
 * Dispose removes those handlers. Writes to the configurations (set, restore, and removal when an
 * agent is deleted) run under one lock, while reads go straight to the configuration service.
 * Status queries group configurations by location type and ask one standby target per type.
 * Configurations are saved into and restored from the services' configuration backup, one entry
 * per agent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Virtual standby: keeps the export configuration of each agent and, whenever a new recovery
    /// point of an agent whose export is allowed and not paused arrives, queues an export of it to
    /// the agent's standby machine. Also answers the state of the standby machines.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "To do after list of agents and recovery points will not be in services")]
    public class ExportSchedulerService : BaseService, IExportSchedulerService, IBackupableService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Serializes setting, restoring and deleting configurations, so a restore cannot
        /// interleave with a set or with an agent's removal.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IRecoveryPointsProvider _recoveryPointsService;
        private readonly IExportQueueService _exportQueueService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IFreeSpaceRetrieverFactory _freeSpaceRetrieverFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly ILocalMountService _localMountService;
        private readonly IExportValidationHelper _exportValidationHelper;
        private readonly IAgentsRecoveryPointsProvider _agentRecoveryPointsProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly IAgentNameSelector _agentNameSelector;
        private readonly IVirtualStandbyTargetFactory _virtualStandbyTargetFactory;
        private readonly IExportConfigurationService _exportConfigurationService;
        private readonly IManagementCertificatesStorageService _managementCertificatesStorageService;

        public ExportSchedulerService(
            IRecoveryPointsProvider recoveryPointsService,
            IExportQueueService exportQueueService,
            IAgentsProvider agentsProvider,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory,
            IEventGenerator eventGenerator,
            IWhiteLabelingService whiteLabelingService,
            ILocalMountService localMountService,
            IExportValidationHelper exportValidationHelper,
            IAgentsRecoveryPointsProvider agentRecoveryPointsProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IAgentNameSelector agentNameSelector,
            IVirtualStandbyTargetFactory virtualStandbyTargetFactory,
            IExportConfigurationService exportConfigurationService,
            IManagementCertificatesStorageService managementCertificatesStorageService)
        {
            _recoveryPointsService = recoveryPointsService;
            _exportQueueService = exportQueueService;
            _agentsProvider = agentsProvider;
            _freeSpaceRetrieverFactory = freeSpaceRetrieverFactory;
            _eventGenerator = eventGenerator;
            _whiteLabelingService = whiteLabelingService;
            _localMountService = localMountService;
            _exportValidationHelper = exportValidationHelper;
            _agentRecoveryPointsProvider = agentRecoveryPointsProvider;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _agentNameSelector = agentNameSelector;
            _virtualStandbyTargetFactory = virtualStandbyTargetFactory;
            _exportConfigurationService = exportConfigurationService;
            _managementCertificatesStorageService = managementCertificatesStorageService;
        }

        public override void Initialize()
        {
            base.Initialize();
            // The handlers are attached here, not in the constructor, and removed in Dispose;
            // until this runs, no exports are queued.
            _recoveryPointsService.RecoveryPointAdded += OnRecoveryPointAdded;
            _agentsServiceEventsProvider.AgentDeleted += OnAgentDeleted;
        }

        public IList<AgentExportConfiguration> GetAllAgentsExportConfiguration(StringCollection agentIds = null)
        {
            var configurations = _exportConfigurationService.GetAgentExportConfigurations();
            // Null means no filter, so every agent with a configuration is returned.
            if (agentIds == null)
            {
                return configurations;
            }

            // Ids are matched as text against Guid.ToString() while ignoring case. For example, an
            // upper-case id string still matches its lower-case hyphenated form, but an id written
            // with braces does not.
            var ids = new HashSet<string>(agentIds, StringComparer.OrdinalIgnoreCase);
            return configurations.Where(c => ids.Contains(c.AgentId.ToString())).ToList();
        }

        /// <summary>
        /// Sets the export configuration of an agent after validating its location, RAM and
        /// processors; null removes it and cancels the agent's queued exports.
        /// </summary>
        public void SetAgentExportConfiguration(Guid agentId, AgentExportConfiguration configuration)
        {
            lock (_lock)
            {
                if (configuration == null)
                {
                    // Removing the configuration also cancels the exports already queued for the
                    // agent, if the agent is still known.
                    _exportConfigurationService.DeleteAgentExportConfiguration(agentId);
                    var agent = _agentsProvider.AllAgents.GetValueOrDefault(agentId);
                    if (agent != null)
                    {
                        _exportQueueService.CancelAllEnqueuedForAgent(agent);
                    }

                    _logger.Info("Export configuration of agent {0} removed", agentId);
                    return;
                }

                // The configuration service would treat a configuration without a location as
                // none, so it is refused here instead of stored.
                if (configuration.Location == null)
                {
                    throw new ArgumentException("The export configuration has no location", "configuration");
                }

                // The location, RAM and processor checks all run before the existing configuration
                // is read or replaced.
                ValidateExportLocation(configuration.Location);
                _exportValidationHelper.ValidateExportingAgentRam(configuration);
                _exportValidationHelper.ValidateExportingAgentCpuCount(configuration);

                var existing = _exportConfigurationService.GetAgentExportConfiguration(agentId);
                // The agentId argument wins over any AgentId in the configuration, since the
                // stored entry is keyed by it.
                configuration.AgentId = agentId;
                // An existing creation date is kept; otherwise the incoming one is used; otherwise
                // now. For example, if an existing entry already has a date and the new
                // configuration carries another, the first is kept. With no existing entry and a
                // default incoming date, DateTime.UtcNow is used.
                configuration.CreationDate = existing != null && existing.CreationDate != default(DateTime)
                    ? existing.CreationDate
                    : (configuration.CreationDate != default(DateTime) ? configuration.CreationDate : DateTime.UtcNow);
                // A caller that sends no standby status does not erase the one already stored.
                if (configuration.VirtualStandbyStatus == null && existing != null)
                {
                    configuration.VirtualStandbyStatus = existing.VirtualStandbyStatus;
                }

                _exportConfigurationService.SetAgentExportConfiguration(configuration);
                _logger.Info("Export configuration of agent {0} set to {1} '{2}'", agentId, configuration.Location.DisplayExportTypeName, configuration.Location.Name);
            }
        }

        /// <summary>
        /// The state of the standby machines of the agents given (all when null), asked of each kind of target once.
        /// </summary>
        public VirtualStandbyTargetStatusCollection GetAgentVirtualStandbyTargetStatus(StringCollection agentIds)
        {
            var result = new VirtualStandbyTargetStatusCollection();
            // Location is checked here as well because the grouping reads Location.GetType().
            var configurations = GetAllAgentsExportConfiguration(agentIds).Where(c => c.Location != null);
            // One standby target is made per runtime location type, and it is asked about all
            // configurations of that type at once.
            foreach (var group in configurations.GroupBy(c => c.Location.GetType()))
            {
                IVirtualStandbyTarget target;
                try
                {
                    target = _virtualStandbyTargetFactory.Create(group.Key);
                }
                catch (NotSupportedException)
                {
                    // A location type the factory does not support is skipped, so its agents are
                    // simply absent from the result.
                    continue;
                }

                result.AddRange(target.GetVirtualStandbyTargetStatus(group.ToList()));
            }

            return result;
        }

        public void ValidateExportLocation(VirtualMachineLocation location)
        {
            if (location == null)
            {
                // A null location is refused here before the validation helper sees it.
                throw new ArgumentNullException("location");
            }

            _exportValidationHelper.ValidateExportLocation(location);
        }

        public virtual void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            foreach (var configuration in _exportConfigurationService.GetAgentExportConfigurations())
            {
                // Each configuration is written under its agent id string, which gives one backup
                // entry per agent.
                servicesConfigurationBackupContainer.WriteObject(configuration, configuration.AgentId.ToString());
            }
        }

        /// <summary>
        /// Replaces the export configurations with the backed-up ones (one data entry per agent).
        /// </summary>
        public virtual void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Entries that read back as null are dropped before the replace.
            var configurations = servicesConfigurationBackupContainer.GetDataEntries()
                .Select(entry => servicesConfigurationBackupContainer.ReadObject<AgentExportConfiguration>(entry))
                .Where(c => c != null)
                .ToList();

            lock (_lock)
            {
                // ReplaceAll deletes the configuration of every known agent missing from the
                // backup, so a restore removes configurations as well as setting them.
                _exportConfigurationService.ReplaceAll(configurations);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing keeps new recovery points and deleted agents from reaching a
                // disposed service.
                _recoveryPointsService.RecoveryPointAdded -= OnRecoveryPointAdded;
                _agentsServiceEventsProvider.AgentDeleted -= OnAgentDeleted;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Queues the export of a new recovery point when its agent's export is allowed and not
        /// paused; the volumes exported are those of the configuration (all when it names none).
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failed export must not fail the transfer that added the recovery point")]
        private void OnRecoveryPointAdded(object sender, RecoveryPointEventArgs e)
        {
            // A missing event argument or recovery point is ignored rather than throwing into the
            // code that raised the event.
            var recoveryPoint = e == null ? null : e.RecoveryPoint;
            if (recoveryPoint == null)
            {
                return;
            }

            // Any failure is logged and swallowed so that the code which added the recovery point
            // is not affected.
            try
            {
                var configuration = _exportConfigurationService.GetAgentExportConfiguration(recoveryPoint.AgentId);
                // No export is queued without a configuration, when export is not allowed, when it
                // is paused permanently, or when the location is missing.
                if (configuration == null || !configuration.IsAllowed || configuration.IsPausedPermanently() || configuration.Location == null)
                {
                    return;
                }

                var volumeImages = recoveryPoint.VolumeImages.ToList();
                // A non-empty ExportedVolumeNames list limits the export, while null or empty
                // means all volumes. For example, names C: and D: with a recovery point holding C:
                // and E: export only C:.
                if (configuration.ExportedVolumeNames != null && configuration.ExportedVolumeNames.Any())
                {
                    volumeImages = volumeImages.Where(vi => configuration.ExportedVolumeNames.Contains(vi.VolumeName)).ToList();
                }

                // When the filter matches no volume, nothing is queued and only a debug message is
                // logged.
                if (!volumeImages.Any())
                {
                    _logger.Debug("Recovery point {0} of agent {1} has no volume to export", recoveryPoint.Id, recoveryPoint.AgentId);
                    return;
                }

                // Each export gets a new job id and copies the machine sizing from the
                // configuration; it is a normal-priority scheduled export rather than an ad hoc
                // one.
                var request = new ExportJobRequest
                {
                    JobId = Guid.NewGuid(),
                    Location = configuration.Location,
                    RamInMegabytes = configuration.RamInMegabytes,
                    CpuCount = configuration.CpuCount,
                    CoresPerCpu = configuration.CoresPerCpu,
                    Priority = ExportJobPriority.Normal,
                    IsAdHocExport = false
                };
                // One agent per request, with the chosen volume image ids.
                request.AgentIds.Add(recoveryPoint.AgentId);
                request.VolumeImageIds.AddRange(volumeImages.Select(vi => vi.Id));

                var exportId = _exportQueueService.EnqueueExport(request);
                _logger.Info("Virtual standby export {0} of recovery point {1} of agent {2} queued", exportId, recoveryPoint.Id, recoveryPoint.AgentId);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Unable to queue the virtual standby export of recovery point {0} of agent {1}", recoveryPoint.Id, recoveryPoint.AgentId);
            }
        }

        private void OnAgentDeleted(object sender, AgentEventArgs e)
        {
            if (e == null || e.Agent == null)
            {
                return;
            }

            lock (_lock)
            {
                // Only an agent that has a configuration gets a removal and a log line; the check
                // and the delete run under the same lock as set and restore.
                if (_exportConfigurationService.GetAgentExportConfiguration(e.Agent.Id) != null)
                {
                    _exportConfigurationService.DeleteAgentExportConfiguration(e.Agent.Id);
                    _logger.Info("Export configuration of deleted agent {0} removed", e.Agent.Id);
                }
            }
        }
    }
}
