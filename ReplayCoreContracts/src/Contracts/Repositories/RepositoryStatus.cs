using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// State of a repository as seen by the Core.
    /// </summary>
    [DataContract]
    public enum RepositoryStatus
    {
        [EnumMember] Undefined,
        [EnumMember] Closed,

        /// <summary>
        /// The same state as Closed: a repository starts in it and returns to it after an unmount.
        /// </summary>
        NotMounted = Closed,

        [EnumMember] Mounting,
        [EnumMember] Mounted,
        [EnumMember] Unmounting,
        [EnumMember] Unmounted,
        [EnumMember] Error,
        [EnumMember] Corrupted,
        [EnumMember] Offline,

        /// <summary>
        /// The same state as Mounted: the Core checks O3E repositories, which say Online, for Mounted, and a DVM
        /// repository, which says Mounted, for Online.
        /// </summary>
        Online = Mounted,

        [EnumMember] OnLine,
        [EnumMember] MovingToOfflineState,
        [EnumMember] Up,
        [EnumMember] Down,
        [EnumMember] Suspended,
        [EnumMember] Initializing,
        [EnumMember] Initialized,
        [EnumMember] NotInitialized,
        [EnumMember] Ready,
        [EnumMember] ReadyForUse,
        [EnumMember] NotReady,
        [EnumMember] Maintenance,
        [EnumMember] ServerMaintenance,
        [EnumMember] Locked,
        [EnumMember] Unlocked,
        [EnumMember] Deleting,
        [EnumMember] VerificationInProgress,
        [EnumMember] Unavailable,
        [EnumMember] NotAvailable,
        [EnumMember] NotReachable,
        [EnumMember] NotFound,
        [EnumMember] Ok,
        [EnumMember] Normal,
        [EnumMember] Warn,
        [EnumMember] Rejected,
        [EnumMember] Paused,
        [EnumMember] OnVbr,
        [EnumMember] New,
        [EnumMember] Destroyed,
        [EnumMember] Connected,
        [EnumMember] ConfigurationError,
        [EnumMember] Active
    }
}
