/*
 * Extends an ESX device reader-writer to cover a whole virtual disk: it exposes the disk as a
 * VolumeName, lists its metadata sectors as StreamExtent ranges, and reads its logical volumes
 * into an EsxVolumeMetadataCollection.
 */
using System.Collections.Generic;
using DiscUtils;
using DiscUtils.Streams;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
    public interface IEsxVirtualDiskReaderWriter : IEsxDeviceReaderWriter
    {
        VolumeName DiskAsVolumeName { get; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Should be method")]
        IEnumerable<StreamExtent> GetDiskMetadataSectors();

        EsxVolumeMetadataCollection ReadLogicalVolumes();
    }
}
