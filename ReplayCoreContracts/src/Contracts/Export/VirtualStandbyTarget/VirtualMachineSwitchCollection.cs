/*
 * A list of virtual switches or port groups that serializes as a named data-contract collection.
 * GetAgentVirtualStandbyNetworkSwitches returns it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    [CollectionDataContract(Name = "virtualMachineSwitches", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineSwitchCollection : List<VirtualMachineSwitch>
    {
        public VirtualMachineSwitchCollection()
        {
        }

        /// <summary>
        /// Copies the given switches into the list in their order.
        /// </summary>
        public VirtualMachineSwitchCollection(IEnumerable<VirtualMachineSwitch> items)
            : base(items)
        {
        }
    }
}
