/*
 * A named collection contract, so lists of physical volumes serialize under their own element name
 * rather than as a generic list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Physical
{
    [CollectionDataContract(Name = "physicalApplianceStorageVolumes", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceStorageVolumeCollection : List<PhysicalApplianceStorageVolume>
    {
    }
}
