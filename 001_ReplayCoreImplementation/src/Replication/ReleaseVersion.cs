using System;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Core versions that replication compares a remote core's version with.
    /// </summary>
    public static class ReleaseVersion
    {
        /// <summary>
        /// The version that a development build of the Core reports.
        /// </summary>
        public static readonly Version Development = new Version(1, 0, 0, 0);

        /// <summary>
        /// The first release that replicates into O3E phantom repositories.
        /// </summary>
        public static readonly Version Release620 = new Version(6, 2, 0, 0);
    }
}
