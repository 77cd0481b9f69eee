using System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Metadata calls of the agent on a Hyper-V host about one virtual machine (addressed by its machine id).
    /// </summary>
    public interface IHyperVMachineMetadataManagement
    {
        HyperVVirtualMachineMetadata GetVirtualMachineMetadata(string arg0);
        HyperVVirtualMachineStateMetadata GetVirtualMachineStateMetadata(string arg0);
        Guid VerifyConnect(string arg0);
        Guid VerifyConnectWithOptionalAuthentication(string arg0, string arg1);
    }
}
