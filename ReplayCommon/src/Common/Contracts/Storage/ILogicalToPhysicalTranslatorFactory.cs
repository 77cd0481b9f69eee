using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Creates the translator of a volume from the extents the agent reported for it.
    /// </summary>
    public interface ILogicalToPhysicalTranslatorFactory
    {
        /// <param name="volume">The volume.</param>
        /// <param name="disks">The disks of the machine (their sector sizes).</param>
        /// <param name="mappings">The extents of the volume on its disks.</param>
        /// <param name="clusterSize">The size of a cluster of the volume in bytes.</param>
        ILogicalToPhysicalTranslator Create(Volume volume, IEnumerable<IDiskMetadata> disks, IList<LogicalToPhysicalMapping> mappings, uint clusterSize);
    }
}
