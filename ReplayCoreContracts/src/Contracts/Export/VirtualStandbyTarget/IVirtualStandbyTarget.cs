using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// The hypervisor that virtual standby machines of one kind of location run on: their state,
    /// power and network.
    /// </summary>
    public interface IVirtualStandbyTarget
    {
        VirtualStandbyTargetStatusCollection GetVirtualStandbyTargetStatus(IList<AgentExportConfiguration> exportConfigurations);

        void StartVirtualMachine(VirtualMachineLocation machineLocation);

        void StopVirtualMachine(VirtualMachineLocation machineLocation);

        VirtualMachineSwitchCollection GetAgentVirtualStandbyNetworkSwitches(VirtualMachineLocation machineLocation);

        VirtualMachineNetworkAdapterCollection GetAgentVirtualStandbyNetworkAdapters(VirtualMachineLocation machineLocation);

        void CreateAgentVirtualStandbyNetworkAdapter(VirtualMachineLocation machineLocation, VirtualMachineSwitch targetSwitch);
    }
}
