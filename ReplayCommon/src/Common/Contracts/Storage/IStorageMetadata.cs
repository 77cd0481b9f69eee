using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The disks and volumes of a machine's storage.
    /// </summary>
    public interface IStorageMetadata
    {
        ICollection<IDiskMetadata> Disks { get; }

        ICollection<IVolumeMetadata> Volumes { get; }
    }
}
