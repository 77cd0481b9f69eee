using System.Collections.Generic;
using System.Management;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Finds virtual machines of a Hyper-V host through its WMI connection.
    /// </summary>
    public interface IHyperVHelper
    {
        /// <summary>
        /// The machine (Msvm_ComputerSystem) whose configuration or virtual disks are in the folder, or null.
        /// </summary>
        ManagementObject FindExistingVirtualMachine(IHyperVWmiConnection connection, string virtualDisksLocation);

        /// <summary>The virtual machines of the host.</summary>
        IEnumerable<HyperVVirtualMachineSummary> GetVirtualMachinesSummaries(IHyperVWmiConnection connection);
    }
}
