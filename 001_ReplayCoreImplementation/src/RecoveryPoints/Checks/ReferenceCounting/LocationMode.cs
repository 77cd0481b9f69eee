namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// Where the files that keep the reference counts are put.
    /// </summary>
    public enum LocationMode
    {
        /// <summary>
        /// Beside the metadata of each file of the repository.
        /// </summary>
        Local = 0,

        /// <summary>
        /// In the folder the configuration names.
        /// </summary>
        Path = 1,

        /// <summary>
        /// On the nodes of a cluster.
        /// </summary>
        Cluster = 2
    }
}
