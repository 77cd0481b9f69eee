using System.Collections.Generic;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// A protected ESXi server or vCenter: the parent of the agents of its virtual machines.
    /// </summary>
    public interface IEsxServerAgent : IProtectedAgent
    {
        ICollection<IEsxVirtualMachineAgent> VirtualMachineAgents { get; }

        bool IsVirtualCenter { get; }

        void AddVirtualMachineAgent(IEsxVirtualMachineAgent virtualMachineAgent);

        /// <summary>
        /// Agents of physical (agent-protected) machines that run as virtual machines of this server.
        /// </summary>
        IEnumerable<IProtectedAgent> FindAgentsForAssociation();

        /// <summary>
        /// Removes the agent from the Core, in the words of the vSphere jobs (a machine left without its server, the
        /// source of a merge): cleanupAgent removes what the Core keeps of it (its recovery points, as IAgent.Delete's
        /// deleteRecoveryPoints), notifyCores is IAgent.Delete's keepTrackingChanges.
        /// </summary>
        new void Delete(bool cleanupAgent, bool notifyCores);
    }
}
