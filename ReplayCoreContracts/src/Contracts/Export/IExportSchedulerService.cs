using System;
using System.Collections.Generic;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// Virtual standby: the export configuration of each agent, by which a new recovery point of the
    /// agent is exported to its standby machine, and the state of those machines.
    /// </summary>
    public interface IExportSchedulerService
    {
        /// <summary>The export configurations of the agents given by id (strings), or of all agents when null.</summary>
        IList<AgentExportConfiguration> GetAllAgentsExportConfiguration(StringCollection agentIds = null);

        /// <summary>Sets (or, with null, removes) the export configuration of an agent.</summary>
        void SetAgentExportConfiguration(Guid agentId, AgentExportConfiguration configuration);

        VirtualStandbyTargetStatusCollection GetAgentVirtualStandbyTargetStatus(StringCollection agentIds);

        /// <summary>Throws when the location can't take an export.</summary>
        void ValidateExportLocation(VirtualMachineLocation location);
    }
}
