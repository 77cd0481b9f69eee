using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Finds where a range of clusters of a volume lies on its disks.
    /// </summary>
    public interface ILogicalToPhysicalTranslator
    {
        /// <summary>
        /// Gets the runs of disk sectors that hold the clusters, in the order of the clusters.
        /// </summary>
        ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength);
    }
}
