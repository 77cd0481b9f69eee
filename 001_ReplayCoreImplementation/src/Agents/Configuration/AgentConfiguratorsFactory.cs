/*
 * Builds a configurator for one agent setting from three things: the agent, the store the setting
 * lives in, and the shared services that configurator needs. The services arrive once through the
 * constructor and are reused by every Create call, so all configurators of all agents share the
 * same instances. Each Create method returns a new instance on every call;
 * AgentConfigurationController is what keeps one per setting. The methods are virtual, so a
 * subclass can swap the configurator for a single setting and keep the rest.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Implementation.HyperV.SettingsConfiguration;
using Replay.Core.Implementation.Transfer.Scheduling;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    /// <summary>
    /// Hands out the configurator of each per-agent setting. The configuration service given to a
    /// Create method is the one the setting is stored in; the controller passes the agent's own
    /// namespace, or the namespace of all agents for the protection settings.
    /// </summary>
    public class AgentConfiguratorsFactory : IAgentConfiguratorsFactory
    {
        /// <summary>
        /// Stored exactly as given, with no null checks. Every configurator built here receives
        /// these same instances.
        /// </summary>
        private readonly IAgentExportConfiguratorValidationHelper _exportConfiguratorValidationHelper;
        private readonly IAlertsNotificationService _alertsNotificationService;
        private readonly IAgentsValidationHelper _agentsValidationHelper;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IExportQueueService _exportQueueService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IAgentsSnapshotsAgendaProvider _agentsSnapshotsAgendaProvider;
        private readonly IAgentsProvider _agentsProvider;

        public AgentConfiguratorsFactory(IAgentExportConfiguratorValidationHelper exportConfiguratorValidationHelper,
                                         IAlertsNotificationService alertsNotificationService,
                                         IAgentsValidationHelper agentsValidationHelper,
                                         IEncryptionKeyService encryptionKeyService,
                                         IWhiteLabelingService whiteLabelingService,
                                         IAgentClientFactory agentClientFactory,
                                         IExportQueueService exportQueueService,
                                         IEventGenerator eventGenerator,
                                         IAgentsSnapshotsAgendaProvider agentsSnapshotsAgendaProvider,
                                         IAgentsProvider agentsProvider)
        {
            _exportConfiguratorValidationHelper = exportConfiguratorValidationHelper;
            _alertsNotificationService = alertsNotificationService;
            _agentsValidationHelper = agentsValidationHelper;
            _encryptionKeyService = encryptionKeyService;
            _whiteLabelingService = whiteLabelingService;
            _agentClientFactory = agentClientFactory;
            _exportQueueService = exportQueueService;
            _eventGenerator = eventGenerator;
            _agentsSnapshotsAgendaProvider = agentsSnapshotsAgendaProvider;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// The export configurator takes the most dependencies. Its validation helper is what
        /// AgentExportConfigurator.Validate calls to check memory and location, and only for a
        /// setting that allows exports.
        /// </summary>
        public virtual IConfigurator<AgentExportConfiguration> CreateExportConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentExportConfigurator(owner, _eventGenerator, _exportQueueService, _encryptionKeyService, _whiteLabelingService,
                configurationService, _exportConfiguratorValidationHelper);
        }

        /// <summary>
        /// Plain configurators like this one take only the agent and the store. Their behaviour is
        /// all AgentConfigurator's: the default is new TConfig(), and each write stores, logs and
        /// raises Changed with the agent as sender.
        /// </summary>
        public virtual IConfigurator<AgentSqlSettings> CreateSqlConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentSqlConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentOracleSettings> CreateOracleConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentOracleConfigurator(owner, configurationService);
        }

        /// <summary>
        /// This configurator, not the protection settings one, is handed the event generator,
        /// encryption keys, the snapshot agenda provider and the agents provider. The two are
        /// separate settings built by separate methods.
        /// </summary>
        public virtual IAgentProtectionConfigurator CreateProtectionConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentProtectionConfigurator(owner, _eventGenerator, _encryptionKeyService, configurationService,
                _agentsSnapshotsAgendaProvider, _agentsProvider);
        }

        /// <summary>
        /// AgentAlertsConfigurator keeps these settings under the key "EventsService" in the store
        /// passed here.
        /// </summary>
        public virtual IConfigurator<AgentAlertSettings> CreateAlertsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentAlertsConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentReplicationSettings> CreateReplicationConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentReplicationConfigurator(owner, configurationService);
        }

        /// <summary>
        /// The transfer configurator gets the agent client factory and the event generator
        /// alongside the store.
        /// </summary>
        public virtual IAgentTransferConfigurator CreateTransferConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentTransferConfigurator(owner, _agentClientFactory, configurationService, _eventGenerator);
        }

        public virtual IConfigurator<AgentRetentionPolicy> CreateRetentionPolicyConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentRetentionPolicyConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentExchangeServerSettings> CreateExchangeConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentExchangeConfigurator(owner, configurationService);
        }

        /// <summary>
        /// The controller calls this with the namespace of all agents, not the agent's own. This is
        /// the only configurator given the agents validation helper.
        /// </summary>
        public virtual IConfigurator<AgentProtectionSettings> CreateProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentProtectionSettingsConfigurator(owner, _agentsValidationHelper, configurationService);
        }

        public virtual IConfigurator<AgentRecoveryPointCheckSettings> CreateRecoveryPointCheckConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentRecoveryPointCheckConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentEsxServerProtectionSettings> CreateEsxServerProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentEsxServerProtectionSettingsConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentEsxVirtualMachineProtectionSettings> CreateEsxVirtualMachineProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentEsxVirtualMachineProtectionSettingsConfigurator(owner, configurationService);
        }

        /// <summary>
        /// The parameter is named differently from its neighbours, but it plays the same role: the
        /// store the setting is read from and written to.
        /// </summary>
        public virtual IConfigurator<AgentRecoveryPointsInfoSettings> CreateAgentRecoveryPointsInfoConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
        {
            return new AgentRecoveryPointsInfoConfigurator(owner, agentConfigurationService);
        }

        public virtual IConfigurator<AgentMigrationProgressInfo> CreateAgentMigrationConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentMigrationConfigurator(owner, configurationService);
        }

        public virtual IConfigurator<AgentHyperVServerProtectionSettings> CreateHyperVServerProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentHyperVServerProtectionSettingsConfigurator(owner, configurationService);
        }

        /// <summary>
        /// Despite the name, this builds AgentHyperVVirtualMachineProtectionSettingsConfigurator.
        /// AgentConfigurationController calls it for HyperVVirtualMachineProtectionSettings.
        /// </summary>
        public virtual IConfigurator<AgentHyperVVirtualMachineProtectionSettings> CreateHyperVMachineProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService)
        {
            return new AgentHyperVVirtualMachineProtectionSettingsConfigurator(owner, configurationService);
        }
    }
}
