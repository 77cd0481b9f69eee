/*
 * Sorts the volumes a virtual appliance provisioned into three serialized lists, by repository,
 * reserved and backup use, and gives one combined sequence over all three. The constructor starts
 * each list empty so callers can add at once. The data contract serializer does not run
 * constructors, so a list left out of the data comes back null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.Provisioning
{
    /// <summary>
    /// The volumes the virtual appliance made for itself, by what they hold.
    /// </summary>
    [DataContract(Name = "virtualApplianceProvisioningVolumesConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceProvisioningVolumesConfiguration
    {
        public VirtualApplianceProvisioningVolumesConfiguration()
        {
            RepositoryVolumes = new List<VirtualApplianceProvisioningVolume>();
            VirtualReservedVolumes = new List<VirtualApplianceProvisioningVolume>();
            BackupVolumes = new List<VirtualApplianceProvisioningVolume>();
        }

        [DataMember(Name = "repositoryVolumes")]
        public List<VirtualApplianceProvisioningVolume> RepositoryVolumes { get; set; }

        [DataMember(Name = "virtualReservedVolumes")]
        public List<VirtualApplianceProvisioningVolume> VirtualReservedVolumes { get; set; }

        [DataMember(Name = "backupVolumes")]
        public List<VirtualApplianceProvisioningVolume> BackupVolumes { get; set; }

        public IEnumerable<VirtualApplianceProvisioningVolume> AllVolumes
        {
            // Concat is lazy, so volumes added to these lists later still show up when the
            // sequence is enumerated. The order is repository, then reserved, then backup.
            get { return RepositoryVolumes.Concat(VirtualReservedVolumes).Concat(BackupVolumes); }
        }
    }
}
