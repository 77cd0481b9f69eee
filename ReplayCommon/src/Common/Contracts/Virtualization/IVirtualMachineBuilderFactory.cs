using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The builders of virtual machines on a target (one per kind of hypervisor or cloud).
    /// </summary>
    public interface IVirtualMachineBuilderFactory
    {
        /// <summary>Opens the machine an earlier export made at the location (to go on with it); throws when there is none.</summary>
        IVirtualMachineBuilder Attach(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters parameters, AgentMetadata agentMetadata, CloudCredentials cloudCredentials);

        /// <summary>Creates a new machine at the location.</summary>
        IVirtualMachineBuilder Create(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters parameters, AgentMetadata agentMetadata, CloudCredentials cloudCredentials);
    }
}
