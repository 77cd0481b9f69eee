/*
 * A list of virtual machine protection settings serialized as a named collection contract; the
 * constructor taking items copies them into the new list, and the other leaves it empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.Metadata
{
    [CollectionDataContract(Name = "virtualMachinesProtectionSettings", Namespace = "http://apprecovery.com/agent/api/2013/01")]
    public class VirtualMachineProtectionSettingsCollection : List<VirtualMachineProtectionSettings>
    {
        public VirtualMachineProtectionSettingsCollection()
        {
        }

        public VirtualMachineProtectionSettingsCollection(IEnumerable<VirtualMachineProtectionSettings> items)
            : base(items)
        {
        }
    }
}
