using System;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Implementation.Appliance.Ftbu
{
    /// <summary>
    /// What the first-time setup of an appliance leaves to do once its protection jobs are done:
    /// SQL credentials and nightly jobs, replicated machines, virtual standby exports.
    /// </summary>
    public interface IFtbuPostProtectionService
    {
        void SetAgentsSqlInstancesCredentialsAndNightlyJobsDelayed(AgentSqlInstancesChecksConfig agentSqlInstancesChecksConfig);

        void AddAgentsByDemandDelayed(Guid coreId, AddAgentsDemand addAgentsDemand);

        void AddAgentsByRequestDelayed(Guid coreId, AddAgentsRequest addAgentsRequest);

        void SetAgentsExportConfigurationsDelayed(AgentExportConfigurationCollection agentsExportConfigurations);
    }
}
