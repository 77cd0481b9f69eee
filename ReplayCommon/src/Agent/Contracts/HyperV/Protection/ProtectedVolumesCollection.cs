/*
 * A list of protected virtual machine volumes serialized under the collection name
 * protectedVolumes; build it empty or copy in an existing sequence of volumes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.Protection
{
    [CollectionDataContract(Name = "protectedVolumes", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProtectedVolumesCollection : List<ProtectedVirtualMachineVolume>
    {
        public ProtectedVolumesCollection()
        {
        }

        public ProtectedVolumesCollection(IEnumerable<ProtectedVirtualMachineVolume> items)
            : base(items)
        {
        }
    }
}
