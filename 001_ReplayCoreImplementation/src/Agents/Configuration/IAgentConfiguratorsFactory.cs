/*
 * Declares a factory that builds one configurator per agent settings area, each from the same two
 * inputs: the owning agent and a configuration service. Most methods return the generic
 * IConfigurator over a settings or info type, while protection and transfer return their own
 * configurator interfaces. A caller picks the method that matches the type it needs, and the
 * interface sets no order between the calls.
 */
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.VSphere;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.O3E.Phantom.Migration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public interface IAgentConfiguratorsFactory
    {
        /// <summary>
        /// Every method here takes the agent first and the configuration service second, so each
        /// returned configurator is built for that one owner.
        /// </summary>
        IConfigurator<AgentExportConfiguration> CreateExportConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentSqlSettings> CreateSqlConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentOracleSettings> CreateOracleConfigurator(IAgent owner, IConfigurationService configurationService);
        /// <summary>
        /// Returns the dedicated IAgentProtectionConfigurator. AgentProtectionSettings on their own
        /// are handled by CreateProtectionSettingsConfigurator, which returns the generic form
        /// instead.
        /// </summary>
        IAgentProtectionConfigurator CreateProtectionConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentAlertSettings> CreateAlertsConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentReplicationSettings> CreateReplicationConfigurator(IAgent owner, IConfigurationService configurationService);
        IAgentTransferConfigurator CreateTransferConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentRetentionPolicy> CreateRetentionPolicyConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentExchangeServerSettings> CreateExchangeConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentProtectionSettings> CreateProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentRecoveryPointCheckSettings> CreateRecoveryPointCheckConfigurator(IAgent owner, IConfigurationService configurationService);       
        /// <summary>
        /// ESX server and ESX virtual machine settings get separate configurators, as do the
        /// Hyper-V server and machine pair below.
        /// </summary>
        IConfigurator<AgentEsxServerProtectionSettings> CreateEsxServerProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentEsxVirtualMachineProtectionSettings> CreateEsxVirtualMachineProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService);
        /// <summary>
        /// The service parameter is named agentConfigurationService here, but it has the same
        /// IConfigurationService type as in every other method.
        /// </summary>
        IConfigurator<AgentRecoveryPointsInfoSettings> CreateAgentRecoveryPointsInfoConfigurator(IAgent owner, IConfigurationService agentConfigurationService);
        IConfigurator<AgentMigrationProgressInfo> CreateAgentMigrationConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentHyperVServerProtectionSettings> CreateHyperVServerProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService);
        IConfigurator<AgentHyperVVirtualMachineProtectionSettings> CreateHyperVMachineProtectionSettingsConfigurator(IAgent owner, IConfigurationService configurationService);
    }
}
