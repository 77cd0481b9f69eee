/*
 * A list of standby machine network adapters that serializes as a named data-contract collection.
 * GetAgentVirtualStandbyNetworkAdapters returns it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    [CollectionDataContract(Name = "virtualMachineNetworkAdapters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineNetworkAdapterCollection : List<VirtualMachineNetworkAdapter>
    {
        public VirtualMachineNetworkAdapterCollection()
        {
        }

        /// <summary>
        /// Copies the given adapters into the list in their order.
        /// </summary>
        public VirtualMachineNetworkAdapterCollection(IEnumerable<VirtualMachineNetworkAdapter> items)
            : base(items)
        {
        }
    }
}
