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
        [EnumMember] OnLine,
        [EnumMember] MovingToOfflineState,
        [EnumMember] Down,
        [EnumMember] Suspended,
        [EnumMember] Initializing,
        [EnumMember] Initialized,
        [EnumMember] NotInitialized,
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
        [EnumMember] Warn,
        [EnumMember] Rejected,
        [EnumMember] Paused,
        [EnumMember] OnVbr,
        [EnumMember] New,
        [EnumMember] Destroyed,
        [EnumMember] Connected,
        [EnumMember] ConfigurationError,

        /// <summary>
        /// The same state as Mounted, as other parts of the Core name it (kept last, so that no other value moves): O3E
        /// repositories say Online and Phantom O3E ones Up, and are checked for Mounted; a DVM repository says Mounted
        /// and is checked for Online (deleting recovery points), Active (rollup) and Ready (licence heartbeat); the
        /// relocation checks its O3E target for Ok, the DVM availability check for Normal.
        /// </summary>
        Online = Mounted,
        Up = Mounted,
        Active = Mounted,
        Ok = Mounted,
        Ready = Mounted,
        Normal = Mounted
    }
}
