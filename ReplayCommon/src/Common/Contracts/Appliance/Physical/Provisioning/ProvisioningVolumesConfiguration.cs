/*
 * Groups the appliance's own physical volumes into four role lists, each a separate data member,
 * and joins them through AllVolumes for code that needs every volume.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.Provisioning
{
    /// <summary>
    /// The volumes the physical appliance made for itself, by what they hold.
    /// </summary>
    [DataContract(Name = "provisioningVolumesConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProvisioningVolumesConfiguration
    {
        /// <summary>
        /// Objects built in code start with four empty lists; deserialization skips constructors,
        /// so a list absent from the data stays null.
        /// </summary>
        public ProvisioningVolumesConfiguration()
        {
            RasrVolumes = new PhysicalApplianceProvisioningVolumesCollection();
            RepositoryVolumes = new PhysicalApplianceProvisioningVolumesCollection();
            VirtualReservedVolumes = new PhysicalApplianceProvisioningVolumesCollection();
            BackupVolumes = new PhysicalApplianceProvisioningVolumesCollection();
        }

        [DataMember(Name = "rasrVolumes")]
        public PhysicalApplianceProvisioningVolumesCollection RasrVolumes { get; set; }

        [DataMember(Name = "repositoryVolumes")]
        public PhysicalApplianceProvisioningVolumesCollection RepositoryVolumes { get; set; }

        [DataMember(Name = "virtualReservedVolumes")]
        public PhysicalApplianceProvisioningVolumesCollection VirtualReservedVolumes { get; set; }

        [DataMember(Name = "backupVolumes")]
        public PhysicalApplianceProvisioningVolumesCollection BackupVolumes { get; set; }

        /// <summary>
        /// Not serialized; joins the lists lazily in RASR, repository, virtual reserved, backup
        /// order, needs all four non-null, and yields a volume twice if two lists hold it.
        /// </summary>
        public IEnumerable<PhysicalApplianceProvisioningVolume> AllVolumes
        {
            get { return RasrVolumes.Concat(RepositoryVolumes).Concat(VirtualReservedVolumes).Concat(BackupVolumes); }
        }
    }
}
