/*
 * A list of provisioned physical volumes that serializes as a named data contract collection;
 * ProvisioningVolumesConfiguration keeps one per volume role.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.Provisioning
{
    [CollectionDataContract(Name = "physicalApplianceProvisioningVolumes", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceProvisioningVolumesCollection : List<PhysicalApplianceProvisioningVolume>
    {
    }
}
