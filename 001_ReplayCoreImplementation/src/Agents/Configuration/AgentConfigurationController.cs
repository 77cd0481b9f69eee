/*
 * Gives one agent a configurator for each of its settings. The constructor only stores its
 * arguments and wraps one factory call per setting in a thread-safe Lazy. Each property forces its
 * Lazy, so the configurator is built by IAgentConfiguratorsFactory on the first read and that same
 * instance comes back on every later read. Each factory call is given the owner and one of two
 * stores. The store is either the agent's own namespace or, for AgentProtectionSettings alone, the
 * namespace shared by all agents.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.VSphere;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    /// <summary>
    /// The settings of one agent. Each configurator is made on first use and kept, so handlers
    /// attached to its Changed event stay attached for the life of the agent. The protection
    /// settings live in the namespace of all agents under the agent id; every other setting lives
    /// in the agent's own namespace.
    /// </summary>
    public class AgentConfigurationController : IAgentConfigurationController
    {
        /// <summary>
        /// Passed as owner to every configurator. It is not checked here, so a null owner only
        /// surfaces as AgentConfigurator's ArgumentNullException on the first read of some
        /// property.
        /// </summary>
        private readonly IAgent _owner;
        private readonly IAgentConfiguratorsFactory _configuratorsFactory;
        /// <summary>
        /// The store shared by all agents; of the lambdas below, only the one for
        /// _protectionSettings uses it.
        /// </summary>
        private readonly IConfigurationService _agentsConfigurationService;
        /// <summary>
        /// The agent's own store; every configurator except the protection settings one reads and
        /// writes here.
        /// </summary>
        private readonly IConfigurationService _agentConfigurationService;

        /// <summary>
        /// Each lambda reads _configuratorsFactory, _owner and the two services when it runs, not
        /// when it is made. This works because those fields are assigned before any Lazy exists,
        /// and no Value can be read before the constructor returns.
        /// </summary>
        private readonly Lazy<IAgentProtectionConfigurator> _ofProtection;
        private readonly Lazy<IAgentTransferConfigurator> _ofTransfer;
        private readonly Lazy<IConfigurator<AgentExportConfiguration>> _ofExport;
        /// <summary>
        /// This is a different setting from _ofProtection. It holds AgentProtectionSettings, and it
        /// is the only one built from the shared agents store.
        /// </summary>
        private readonly Lazy<IConfigurator<AgentProtectionSettings>> _protectionSettings;
        private readonly Lazy<IConfigurator<AgentRetentionPolicy>> _retentionPolicy;
        private readonly Lazy<IConfigurator<AgentRecoveryPointsInfoSettings>> _agentRecoveryPointsInfo;
        private readonly Lazy<IConfigurator<AgentReplicationSettings>> _replicationSettings;
        private readonly Lazy<IConfigurator<AgentSqlSettings>> _sqlSettings;
        private readonly Lazy<IConfigurator<AgentOracleSettings>> _oracleSettings;
        private readonly Lazy<IConfigurator<AgentExchangeServerSettings>> _exchangeSettings;
        private readonly Lazy<IConfigurator<AgentAlertSettings>> _alertSettings;
        private readonly Lazy<IConfigurator<AgentRecoveryPointCheckSettings>> _recoveryPointCheckSettings;
        private readonly Lazy<IConfigurator<AgentEsxServerProtectionSettings>> _esxServerProtectionSettings;
        private readonly Lazy<IConfigurator<AgentEsxVirtualMachineProtectionSettings>> _esxVirtualMachineProtectionSettings;
        private readonly Lazy<IConfigurator<AgentHyperVServerProtectionSettings>> _hyperVServerProtectionSettings;
        private readonly Lazy<IConfigurator<AgentHyperVVirtualMachineProtectionSettings>> _hyperVVirtualMachineProtectionSettings;
        private readonly Lazy<IConfigurator<AgentMigrationProgressInfo>> _agentMigration;

        /// <summary>
        /// No configurator is built here. A factory method that throws does so at the first read of
        /// its property, not at construction.
        /// </summary>
        public AgentConfigurationController(IAgent owner, IAgentConfiguratorsFactory configuratorsFactory,
            IConfigurationService agentsConfigurationService, IConfigurationService agentConfigurationService)
        {
            _owner = owner;
            _configuratorsFactory = configuratorsFactory;
            _agentsConfigurationService = agentsConfigurationService;
            _agentConfigurationService = agentConfigurationService;

            _ofProtection = Make(() => _configuratorsFactory.CreateProtectionConfigurator(_owner, _agentConfigurationService));
            _ofTransfer = Make(() => _configuratorsFactory.CreateTransferConfigurator(_owner, _agentConfigurationService));
            _ofExport = Make(() => _configuratorsFactory.CreateExportConfigurator(_owner, _agentConfigurationService));
            // The only call that passes _agentsConfigurationService. Passing the agent's own store
            // instead would make this configurator read and write somewhere other than the shared
            // namespace where these settings are kept.
            _protectionSettings = Make(() => _configuratorsFactory.CreateProtectionSettingsConfigurator(_owner, _agentsConfigurationService));
            _retentionPolicy = Make(() => _configuratorsFactory.CreateRetentionPolicyConfigurator(_owner, _agentConfigurationService));
            _agentRecoveryPointsInfo = Make(() => _configuratorsFactory.CreateAgentRecoveryPointsInfoConfigurator(_owner, _agentConfigurationService));
            _replicationSettings = Make(() => _configuratorsFactory.CreateReplicationConfigurator(_owner, _agentConfigurationService));
            _sqlSettings = Make(() => _configuratorsFactory.CreateSqlConfigurator(_owner, _agentConfigurationService));
            _oracleSettings = Make(() => _configuratorsFactory.CreateOracleConfigurator(_owner, _agentConfigurationService));
            _exchangeSettings = Make(() => _configuratorsFactory.CreateExchangeConfigurator(_owner, _agentConfigurationService));
            _alertSettings = Make(() => _configuratorsFactory.CreateAlertsConfigurator(_owner, _agentConfigurationService));
            _recoveryPointCheckSettings = Make(() => _configuratorsFactory.CreateRecoveryPointCheckConfigurator(_owner, _agentConfigurationService));
            _esxServerProtectionSettings = Make(() => _configuratorsFactory.CreateEsxServerProtectionSettingsConfigurator(_owner, _agentConfigurationService));
            _esxVirtualMachineProtectionSettings = Make(() => _configuratorsFactory.CreateEsxVirtualMachineProtectionSettingsConfigurator(_owner, _agentConfigurationService));
            _hyperVServerProtectionSettings = Make(() => _configuratorsFactory.CreateHyperVServerProtectionSettingsConfigurator(_owner, _agentConfigurationService));
            // The factory method is named HyperVMachine, but it is the one that builds the Hyper-V
            // virtual machine settings configurator.
            _hyperVVirtualMachineProtectionSettings = Make(() => _configuratorsFactory.CreateHyperVMachineProtectionSettingsConfigurator(_owner, _agentConfigurationService));
            _agentMigration = Make(() => _configuratorsFactory.CreateAgentMigrationConfigurator(_owner, _agentConfigurationService));
        }

        /// <summary>
        /// The first read of any property here may block while another thread builds the same
        /// configurator; afterwards the read returns the cached instance without locking.
        /// </summary>
        public IAgentProtectionConfigurator OfProtection { get { return _ofProtection.Value; } }

        public IAgentTransferConfigurator OfTransfer { get { return _ofTransfer.Value; } }

        public IConfigurator<AgentExportConfiguration> OfExport { get { return _ofExport.Value; } }

        public IConfigurator<AgentProtectionSettings> ProtectionSettings { get { return _protectionSettings.Value; } }

        public IConfigurator<AgentRetentionPolicy> RetentionPolicy { get { return _retentionPolicy.Value; } }

        public IConfigurator<AgentRecoveryPointsInfoSettings> AgentRecoveryPointsInfo { get { return _agentRecoveryPointsInfo.Value; } }

        public IConfigurator<AgentReplicationSettings> ReplicationSettings { get { return _replicationSettings.Value; } }

        public IConfigurator<AgentSqlSettings> SqlSettings { get { return _sqlSettings.Value; } }

        public IConfigurator<AgentOracleSettings> OracleSettings { get { return _oracleSettings.Value; } }

        public IConfigurator<AgentExchangeServerSettings> ExchangeSettings { get { return _exchangeSettings.Value; } }

        public IConfigurator<AgentAlertSettings> AlertSettings { get { return _alertSettings.Value; } }

        public IConfigurator<AgentRecoveryPointCheckSettings> RecoveryPointCheckSettings { get { return _recoveryPointCheckSettings.Value; } }

        public IConfigurator<AgentEsxServerProtectionSettings> EsxServerProtectionSettings { get { return _esxServerProtectionSettings.Value; } }

        public IConfigurator<AgentEsxVirtualMachineProtectionSettings> EsxVirtualMachineProtectionSettings { get { return _esxVirtualMachineProtectionSettings.Value; } }

        public IConfigurator<AgentHyperVServerProtectionSettings> HyperVServerProtectionSettings { get { return _hyperVServerProtectionSettings.Value; } }

        public IConfigurator<AgentHyperVVirtualMachineProtectionSettings> HyperVVirtualMachineProtectionSettings { get { return _hyperVVirtualMachineProtectionSettings.Value; } }

        public IConfigurator<AgentMigrationProgressInfo> AgentMigration { get { return _agentMigration.Value; } }

        /// <summary>
        /// Passing true selects LazyThreadSafetyMode.ExecutionAndPublication, so concurrent first
        /// reads run create exactly once. If create throws, Lazy caches that exception and rethrows
        /// it on every later read, so a failed configurator is never retried for the life of the
        /// controller.
        /// </summary>
        private static Lazy<T> Make<T>(Func<T> create)
        {
            return new Lazy<T>(create, true);
        }
    }
}
