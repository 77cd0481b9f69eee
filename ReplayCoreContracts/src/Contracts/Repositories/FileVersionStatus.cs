using System;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The state of a repository file version.
    /// </summary>
    [Flags]
    public enum FileVersionStatus
    {
        None = 0,

        /// <summary>
        /// A base version: it stands on its own, no parent version.
        /// </summary>
        Protected = 1 << 0
    }
}
