/*
 * Builds the per-agent configurators for editions with product limits, swapping in limited
 * variants of the protection, retention policy, Exchange and export configurators. The constructor
 * takes the shared services once; most go to the base factory and are also kept here, and a few
 * exist only for the limited variants. Each Create call builds a fresh configurator for the given
 * agent and configuration service, and neither of those is stored, so each result is bound to one
 * agent. The services that the limited variants add, such as the limitation manager, scheduler,
 * limitation checker and range validator, are handed in at that point.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Transfer.Scheduling;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Rollup;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class LimitedAgentConfiguratorsFactory : AgentConfiguratorsFactory
    {
        /// <summary>
        /// These fields hold the services the overrides pass to the limited configurators; several
        /// were also given to the base constructor, and they are kept here too so the overrides can
        /// reach them.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;
        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IAgentsSnapshotsAgendaProvider _agentsSnapshotsAgendaProvider;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IExportQueueService _exportQueueService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IAgentExportConfiguratorValidationHelper _exportConfiguratorValidationHelper;
        /// <summary>
        /// The scheduler, limitation checker, retention range validator and version limitation
        /// manager are not passed to the base constructor; only the limited configurators below
        /// receive them.
        /// </summary>
        private readonly IExportSchedulerService _exportSchedulerService;
        private readonly IExportLimitationChecker _exportLimitationChecker;
        private readonly IRetentionPolicyRangeValidator _retentionPolicyRangeValidator;
        private readonly IAgentsProvider _agentsProvider;

        /// <summary>
        /// The alerts notification service, agents validation helper and agent client factory go
        /// only to the base factory and are not kept here.
        /// </summary>
        public LimitedAgentConfiguratorsFactory(IAgentExportConfiguratorValidationHelper exportConfiguratorValidationHelper,
                                                IAlertsNotificationService alertsNotificationService,
                                                IAgentsValidationHelper agentsValidationHelper,
                                                IEncryptionKeyService encryptionKeyService,
                                                IWhiteLabelingService whiteLabelingService,
                                                IAgentClientFactory agentClientFactory,
                                                IExportQueueService exportQueueService,
                                                IEventGenerator eventGenerator,
                                                IVersionLimitationManager versionLimitationManager,
                                                IAgentsSnapshotsAgendaProvider agentsSnapshotsAgendaProvider,
                                                IExportSchedulerService exportSchedulerService, 
                                                IExportLimitationChecker exportLimitationChecker,
                                                IRetentionPolicyRangeValidator retentionPolicyRangeValidator,
                                                IAgentsProvider agentsProvider)
                                            :base(exportConfiguratorValidationHelper, alertsNotificationService, agentsValidationHelper, 
                                                  encryptionKeyService, whiteLabelingService, agentClientFactory, exportQueueService, eventGenerator,
                                                  agentsSnapshotsAgendaProvider, agentsProvider)
        {
            _versionLimitationManager = versionLimitationManager;
            _eventGenerator = eventGenerator;
            _encryptionKeyService = encryptionKeyService;
            _agentsSnapshotsAgendaProvider = agentsSnapshotsAgendaProvider;
            _exportConfiguratorValidationHelper = exportConfiguratorValidationHelper;
            _exportQueueService = exportQueueService;
            _whiteLabelingService = whiteLabelingService;
            _exportSchedulerService = exportSchedulerService;
            _exportLimitationChecker = exportLimitationChecker;
            _retentionPolicyRangeValidator = retentionPolicyRangeValidator;
            _agentsProvider = agentsProvider;
        }


        /// <summary>
        /// The protection configurator gets the limitation manager and agents provider in addition
        /// to what protection settings need, so protection changes can be checked against product
        /// limits.
        /// </summary>
        public override IAgentProtectionConfigurator CreateProtectionConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentProtectionLimitedConfigurator(owner, _eventGenerator, _encryptionKeyService, configurationService,
                _agentsSnapshotsAgendaProvider, _versionLimitationManager, _agentsProvider);
        }

        /// <summary>
        /// Retention settings are built with the range validator, the only service added on top of
        /// the owner and configuration service.
        /// </summary>
        public override IConfigurator<AgentRetentionPolicy> CreateRetentionPolicyConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentRetentionPolicyLimitedConfigurator(owner, configurationService, _retentionPolicyRangeValidator);
        }

        /// <summary>
        /// The Exchange configurator gets only the limitation manager beyond the owner and
        /// configuration service.
        /// </summary>
        public override IConfigurator<AgentExchangeServerSettings> CreateExchangeConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentExchangeLimitedConfigurator(owner, configurationService, _versionLimitationManager);
        }

        /// <summary>
        /// Builds the export configurator that enforces the export-count limit. It gets the base
        /// export dependencies plus the scheduler that lists all agents' export settings, the
        /// limitation manager, and the checker that rules on the slot number.
        /// </summary>
        public override IConfigurator<AgentExportConfiguration> CreateExportConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentExportLimitedConfigurator(owner, _eventGenerator, _exportQueueService, _encryptionKeyService, _whiteLabelingService, configurationService, _exportConfiguratorValidationHelper,
                _exportSchedulerService, _versionLimitationManager, _exportLimitationChecker);
        }
    }
}
