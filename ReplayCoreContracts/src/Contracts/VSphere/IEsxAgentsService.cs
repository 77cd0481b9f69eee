using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Adds the agents of virtual machines to protected ESXi servers and vCenters, and merges one server agent into another.
    /// </summary>
    public interface IEsxAgentsService
    {
        /// <summary>
        /// Protects a virtual machine of the server: pairs it with this Core and adds its agent under the server's agent.
        /// </summary>
        IEsxVirtualMachineAgent AddEsxVirtualMachineAgent(IEsxServerAgent esxServerAgent, AddAgentRequest addAgentRequest, CancellationToken cancellationToken);

        /// <summary>
        /// Moves an already protected virtual machine's agent under another server agent (the same machine seen through another server).
        /// </summary>
        void MergeEsxVirtualMachineAgent(IEsxServerAgent targetEsxServerAgent, AddAgentRequest addAgentRequest);

        /// <summary>
        /// Adds auto-protected inventory objects to the server agent's protection settings.
        /// </summary>
        void MergeAutoProtectedObjects(IEsxServerAgent targetEsxServerAgent, IEnumerable<EsxAutoProtectedObject> autoProtectedObjects);
    }
}
