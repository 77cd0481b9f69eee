using System;
using System.Threading;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Connects to a Hyper-V host and gives the wrapper of a virtual machine on it: a local one when
    /// the host is this machine, otherwise one that goes through the Hyper-V agent on the host.
    /// </summary>
    public interface IHyperVWmiVirtualMachineFactory
    {
        IHyperVWmiVirtualMachine Create(
            string hyperVServerAddress,
            string userName,
            string password,
            string virtualDisksLocation,
            uint port,
            HyperVExtendedParameters extendedParameters,
            Version version,
            CancellationToken cancellationToken);
    }
}
