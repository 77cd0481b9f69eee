using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage.Quota;

namespace Replay.Common.Contracts.Utilities.DiskQuota
{
    /// <summary>
    /// The disk quota settings of one volume, which a restore turns off while it writes and back on
    /// afterwards.
    /// </summary>
    public interface IDiskQuotaControl : IDisposable
    {
        /// <summary>
        /// The quota state now; setting it changes the volume.
        /// </summary>
        QuotaState QuotaState { get; set; }

        /// <summary>
        /// The quota state the volume had when this control was made.
        /// </summary>
        QuotaState OriginalQuotaState { get; }

        bool IsEnabled { get; }

        /// <summary>
        /// Puts the original quota state back.
        /// </summary>
        void Revert();
    }
}
