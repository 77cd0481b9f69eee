using System;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// A protected machine that hosts virtual machines (a Hyper-V or ESX server), with which a
    /// virtual machine's agent can be associated.
    /// </summary>
    public interface IHypervisorAgent
    {
        Guid Id { get; }

        string DisplayName { get; }

        MachineFlags MachineFlags { get; }
    }
}
