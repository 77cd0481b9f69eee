using System;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Auto update usage flags
    /// </summary>
    [Flags]
    public enum AutoUpdateUsageFlags
    {
        /// <summary>
        /// Zero means no flag is set; add new members as distinct powers of two.
        /// </summary>
        None = 0,
        UpdatePolicy = 1
    }
}
