/*
 * Data-contract enum of a repository's optimization state; NotSupported is 0, so an unset value
 * reads as NotSupported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    [DataContract]
    public enum RepositoryOptimizationState
    {
        [EnumMember] NotSupported,
        [EnumMember] NotOptimized,
        [EnumMember] NoDataToPerformAnyoptimization,
        [EnumMember] Optimizing,
        [EnumMember] Optimized
    }
}
