using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Capacities of the virtual disks of a virtual machine.
    /// </summary>
    [CollectionDataContract(Name = "virtualDiskCapacities", ItemName = "virtualDiskCapacity", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualDiskCapacitiesCollection : List<VirtualDiskCapacity>
    {
        /// <summary>
        /// The capacity of the disk of that id; null if there is none.
        /// </summary>
        public VirtualDiskCapacity FindById(string id)
        {
            return this.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
