/*
 * Data-contract enum of the steps of repository maintenance, running from the unconfigured and
 * idle states through mounting and the checks to Completed or Failed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Step that the maintenance of a repository is at.
    /// </summary>
    [DataContract]
    public enum RepositoryMaintenanceState
    {
        /// <summary>
        /// First member, so it has the value 0 and is what an unset field reads as.
        /// </summary>
        [EnumMember] NotConfigured,
        [EnumMember] NoMaintenance,
        [EnumMember] Idle,
        [EnumMember] MountingRepository,
        [EnumMember] PerformingRepositoryCheck,
        [EnumMember] PerformingRepositoryCacheRecalculation,
        [EnumMember] RecoveringRecoveryPoints,
        [EnumMember] PerformingVolumesReadCheck,
        [EnumMember] Completed,
        [EnumMember] Failed
    }
}
