namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;

    /// <summary>
    /// The volumes of a machine split in two: those on cluster disks and the machine's own.
    /// </summary>
    public class ClusterSeparatedVolumes
    {
        private readonly List<Volume> _clusterVolumes;
        private readonly List<Volume> _ownVolumes;

        public ClusterSeparatedVolumes(IEnumerable<Volume> volumes, Func<Volume, bool> isCluster)
        {
            var all = (volumes ?? Enumerable.Empty<Volume>()).ToList();
            _clusterVolumes = all.Where(isCluster).ToList();
            _ownVolumes = all.Where(x => !isCluster(x)).ToList();
        }

        /// <summary>
        /// Gets the cluster volumes when <paramref name="isCluster"/> is true, else the others.
        /// </summary>
        public IEnumerable<Volume> this[bool isCluster]
        {
            get { return isCluster ? _clusterVolumes : _ownVolumes; }
        }
    }
}
