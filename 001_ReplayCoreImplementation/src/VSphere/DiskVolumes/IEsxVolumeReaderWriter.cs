using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
    /// <summary>
    /// Reads and writes a volume of a virtual disk of an ESXi virtual machine, in sectors counted from the start of the volume.
    /// </summary>
    public interface IEsxVolumeReaderWriter : IEsxDeviceReaderWriter
    {
        /// <summary>
        /// Number of sectors of the volume.
        /// </summary>
        ulong TotalSectorCapacity { get; }
    }
}
