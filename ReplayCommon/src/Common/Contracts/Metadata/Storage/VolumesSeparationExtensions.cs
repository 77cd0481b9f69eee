namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Collections.Generic;

    public static class VolumesSeparationExtensions
    {
        /// <summary>
        /// Splits the volumes on <paramref name="isCluster"/>; index the result with the side wanted.
        /// </summary>
        public static ClusterSeparatedVolumes Separate(this IEnumerable<Volume> volumes, Func<Volume, bool> isCluster)
        {
            return new ClusterSeparatedVolumes(volumes, isCluster);
        }
    }
}
