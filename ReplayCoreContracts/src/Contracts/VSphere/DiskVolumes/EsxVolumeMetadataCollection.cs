using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// Volumes of the virtual disks of an ESXi virtual machine.
    /// </summary>
    [CollectionDataContract(Name = "esxVolumesMetadata", ItemName = "volume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeMetadataCollection : List<EsxVolumeMetadata>
    {
        public EsxVolumeMetadataCollection()
        {
        }

        public EsxVolumeMetadataCollection(IEnumerable<EsxVolumeMetadata> volumes)
            : base(volumes)
        {
        }

        /// <summary>
        /// Adds the volume unless one of the same name is already in the collection.
        /// </summary>
        /// <returns>True if the volume was added.</returns>
        public bool TryAdd(EsxVolumeMetadata volumeMetadata)
        {
            if (volumeMetadata == null || this.Any(x => string.Equals(x.Name, volumeMetadata.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            Add(volumeMetadata);
            return true;
        }

        /// <summary>
        /// The volumes on the virtual disk of the given id.
        /// </summary>
        public IEnumerable<EsxVolumeMetadata> GetVolumesForDisk(string diskId)
        {
            return this.Where(x => string.Equals(x.DeviceId, diskId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
